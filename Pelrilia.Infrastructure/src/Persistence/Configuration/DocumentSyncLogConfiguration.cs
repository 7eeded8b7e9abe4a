/*
 * Stores sync log entries for document integrations: sync type and status as short required text,
 * an optional error message up to 1000 characters, and optional details and job id, with indexes
 * on integration, status, start time and completion time.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Pelrilia.Core.Domain.Schema;

namespace Pelrilia.Infrastructure.Persistence.Configuration;

/// <summary>
/// Entity configuration for DocumentSyncLog
/// </summary>
public class DocumentSyncLogConfiguration : IEntityTypeConfiguration<DocumentSyncLog>
{
    public void Configure(EntityTypeBuilder<DocumentSyncLog> builder)
    {
        builder.HasKey(sl => sl.Id);

        // Properties
        builder.Property(sl => sl.SyncType)
            .IsRequired()
            .HasMaxLength(50);

        builder.Property(sl => sl.Status)
            .IsRequired()
            .HasMaxLength(50);

        builder.Property(sl => sl.ErrorMessage)
            .IsRequired(false)
            .HasMaxLength(1000);

        // These two get no length limit, so their column size follows the provider's default for
        // the property type.
        builder.Property(sl => sl.Details).IsRequired(false);
        builder.Property(sl => sl.JobId).IsRequired(false);

        // Indexes
        builder.HasIndex(sl => sl.IntegrationId);

        builder.HasIndex(sl => sl.Status);

        builder.HasIndex(sl => sl.StartedAt);

        builder.HasIndex(sl => sl.CompletedAt);
    }
}

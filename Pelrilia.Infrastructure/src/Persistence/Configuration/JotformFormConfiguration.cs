/*
 * Stores Jotform forms per operator, with the external form id required and unique per operator,
 * and indexes for lookups by operator, last sync time, status and the training and form flags.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Pelrilia.Core.Domain.Schema;

namespace Pelrilia.Infrastructure.Persistence.Configuration;

/// <summary>
/// Entity configuration for JotformForm
/// </summary>
public class JotformFormConfiguration : IEntityTypeConfiguration<JotformForm>
{
    public void Configure(EntityTypeBuilder<JotformForm> builder)
    {
        builder.HasKey(f => f.Id);

        // Properties
        builder.Property(f => f.ExternalFormId)
            .IsRequired()
            .HasMaxLength(100);

        builder.Property(f => f.Title)
            .IsRequired()
            .HasMaxLength(500);

        // Status and Url set only a length, so whether they allow null follows the entity's
        // nullable annotations.
        builder.Property(f => f.Status)
            .HasMaxLength(50);

        builder.Property(f => f.Url)
            .HasMaxLength(1000);

        // Indexes - Unique per operator+formId to prevent duplicates
        builder.HasIndex(f => new { f.OperatorId, f.ExternalFormId })
            .IsUnique();

        builder.HasIndex(f => f.OperatorId);

        builder.HasIndex(f => f.LastSyncedAt);

        builder.HasIndex(f => f.Status);

        // Indexes for training/form filtering
        builder.HasIndex(f => f.IsTraining);

        builder.HasIndex(f => f.IsForm);
    }
}

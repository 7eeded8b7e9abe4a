/*
 * Configures per-user status rows for synced documents. Id is the key, and UserId, DocumentId and
 * both flags are required. A unique UserId+DocumentId index allows one row per pair, so a second
 * insert for the same pair fails. Deleting a document cascades to its status rows through
 * DocumentId.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Pelrilia.Core.Domain.Schema;

namespace Pelrilia.Infrastructure.Persistence.Configuration;

public class UserDocumentStatusConfiguration : IEntityTypeConfiguration<UserDocumentStatus>
{
    public void Configure(EntityTypeBuilder<UserDocumentStatus> builder)
    {
        builder.HasKey(uds => uds.Id);

        // UserId is a string capped at 256 characters, and no user relationship is configured
        // here.
        builder.Property(uds => uds.UserId)
            .IsRequired()
            .HasMaxLength(256);

        builder.Property(uds => uds.DocumentId)
            .IsRequired();

        builder.Property(uds => uds.IsCompleted)
            .IsRequired();

        builder.Property(uds => uds.IsFavorite)
            .IsRequired();

        // Unique constraint: one status row per User+Document
        builder.HasIndex(uds => new { uds.UserId, uds.DocumentId })
            .IsUnique();

        // Additional indexes for filtering
        builder.HasIndex(uds => uds.UserId);
        builder.HasIndex(uds => uds.DocumentId);
        builder.HasIndex(uds => uds.IsCompleted);
        builder.HasIndex(uds => uds.IsFavorite);

        // Relationship to SyncedDocument
        builder.HasOne(uds => uds.Document)
            .WithMany(d => d.UserStatuses)
            .HasForeignKey(uds => uds.DocumentId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}

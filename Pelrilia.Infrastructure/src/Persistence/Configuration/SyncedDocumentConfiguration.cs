/*
 * Maps documents copied from an external integration: required metadata with length caps, a
 * soft-delete flag and date, and a mobile visibility flag. It also links each document to its
 * integration, folder, publication category and per-user statuses. Deleting an integration
 * cascades to its documents and from them to their user statuses. A folder that still holds
 * documents cannot be deleted, and deleting a publication category only clears the link.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Pelrilia.Domain.Schema;
using Pelrilia.Core.Domain.Schema;

namespace Pelrilia.Infrastructure.Persistence.Configuration;

public class SyncedDocumentConfiguration : IEntityTypeConfiguration<SyncedDocument>
{
    public void Configure(EntityTypeBuilder<SyncedDocument> builder)
    {
        builder.HasKey(sd => sd.Id);

        builder.Property(sd => sd.IntegrationId)
            .IsRequired();

        builder.Property(sd => sd.FolderId)
            .IsRequired();

        builder.Property(sd => sd.ExternalDocumentId)
            .IsRequired()
            .HasMaxLength(512);

        builder.Property(sd => sd.Title)
            .IsRequired()
            .HasMaxLength(512);

        builder.Property(sd => sd.FileName)
            .IsRequired()
            .HasMaxLength(512);

        builder.Property(sd => sd.ContentType)
            .IsRequired()
            .HasMaxLength(256);

        builder.Property(sd => sd.FileSize)
            .IsRequired();

        builder.Property(sd => sd.StorageKey)
            .IsRequired()
            .HasMaxLength(1024);

        builder.Property(sd => sd.Checksum)
            .IsRequired()
            .HasMaxLength(256);

        builder.Property(sd => sd.ExternalUpdatedAt)
            .IsRequired();

        builder.Property(sd => sd.SyncedAt)
            .IsRequired();

        // Soft delete properties
        builder.Property(sd => sd.IsDeleted)
            .IsRequired()
            .HasDefaultValue(false);

        // DeletedAt has no constraints; together with IsDeleted it marks a row as soft-deleted
        // instead of removing it, and the pair has a composite index below.
        builder.Property(sd => sd.DeletedAt);

        // Mobile visibility
        builder.Property(sd => sd.IsEnabledForMobile)
            .IsRequired()
            .HasDefaultValue(false);

        // Relationships
        builder.HasOne(sd => sd.Integration)
            .WithMany()
            .HasForeignKey(sd => sd.IntegrationId)
            .OnDelete(DeleteBehavior.Cascade);

        builder.HasOne(sd => sd.Folder)
            .WithMany()
            .HasForeignKey(sd => sd.FolderId)
            .OnDelete(DeleteBehavior.Restrict);

        // SetNull keeps a document when its publication category is deleted and clears
        // PublicationCategoryId, which therefore has to be nullable.
        builder.HasOne<PublicationCategory>(sd => sd.PublicationCategory)
            .WithMany()
            .HasForeignKey(sd => sd.PublicationCategoryId)
            .OnDelete(DeleteBehavior.SetNull);

        builder.HasMany(sd => sd.UserStatuses)
            .WithOne(us => us.Document)
            .HasForeignKey(us => us.DocumentId)
            .OnDelete(DeleteBehavior.Cascade);

        // Indexes
        builder.HasIndex(sd => sd.IntegrationId);
        builder.HasIndex(sd => sd.FolderId);
        builder.HasIndex(sd => sd.PublicationCategoryId);
        builder.HasIndex(sd => sd.SyncedAt);
        builder.HasIndex(sd => sd.ExternalDocumentId);
        builder.HasIndex(sd => new { sd.IsDeleted, sd.DeletedAt });
        // Covers queries that read one integration's documents by sync time and deletion state.
        // The unique index below allows each ExternalDocumentId only once per integration, so
        // syncing the same external document again must update the existing row rather than insert
        // a new one.
        builder.HasIndex(sd => new { sd.IntegrationId, sd.SyncedAt, sd.IsDeleted });

        // Unique constraint for external document ID per integration
        builder.HasIndex(sd => new { sd.IntegrationId, sd.ExternalDocumentId })
            .IsUnique();
    }
}

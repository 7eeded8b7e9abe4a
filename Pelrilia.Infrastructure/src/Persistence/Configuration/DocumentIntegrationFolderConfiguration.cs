/*
 * Stores the folders found in a document integration, identified by an external folder id that is
 * unique within each integration, with a path up to 1000 characters and an optional parent id;
 * deleting a folder cascades to its documents.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Pelrilia.Core.Domain.Schema;

namespace Pelrilia.Infrastructure.Persistence.Configuration;

/// <summary>
/// Entity configuration for DocumentIntegrationFolder
/// </summary>
public class DocumentIntegrationFolderConfiguration : IEntityTypeConfiguration<DocumentIntegrationFolder>
{
    public void Configure(EntityTypeBuilder<DocumentIntegrationFolder> builder)
    {
        builder.HasKey(df => df.Id);

        // Properties
        builder.Property(df => df.ExternalFolderId)
            .IsRequired()
            .HasMaxLength(200);

        builder.Property(df => df.Name)
            .IsRequired()
            .HasMaxLength(200);

        builder.Property(df => df.Path)
            .IsRequired()
            .HasMaxLength(1000);

        // The parent is kept as a bounded value matching ExternalFolderId's length with no foreign
        // key configured here, so the database does not enforce the folder hierarchy.
        builder.Property(df => df.ParentFolderId)
            .IsRequired(false)
            .HasMaxLength(200);

        // Indexes
        builder.HasIndex(df => new { df.IntegrationId, df.ExternalFolderId })
            .IsUnique();

        builder.HasIndex(df => df.IntegrationId);

        builder.HasIndex(df => df.IsActive);

        // Relationships
        builder.HasMany(df => df.Documents)
            .WithOne(sd => sd.Folder)
            .HasForeignKey(sd => sd.FolderId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}

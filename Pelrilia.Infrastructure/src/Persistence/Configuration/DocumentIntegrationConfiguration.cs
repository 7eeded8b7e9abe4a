/*
 * Describes how an external document integration is stored: bounded required connection fields
 * including an encrypted password, optional settings columns, names unique per operator, and
 * indexes on operator, active flag and last sync time. An operator cannot be deleted while
 * integrations reference it, whereas deleting an integration makes the database remove its
 * folders, documents and sync logs.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Pelrilia.Core.Domain.Schema;
using Pelrilia.Domain.Schema;

namespace Pelrilia.Infrastructure.Persistence.Configuration;

/// <summary>
/// Entity configuration for DocumentIntegration
/// </summary>
public class DocumentIntegrationConfiguration : IEntityTypeConfiguration<DocumentIntegration>
{
    public void Configure(EntityTypeBuilder<DocumentIntegration> builder)
    {
        builder.HasKey(di => di.Id);

        // Properties
        builder.Property(di => di.Name)
            .IsRequired()
            .HasMaxLength(200);

        builder.Property(di => di.Provider)
            .IsRequired()
            .HasMaxLength(100);

        builder.Property(di => di.BaseUrl)
            .IsRequired()
            .HasMaxLength(500);

        builder.Property(di => di.Username)
            .IsRequired()
            .HasMaxLength(100);

        builder.Property(di => di.EncryptedPassword)
            .IsRequired()
            .HasMaxLength(3000);

        // Optional columns: the entity declares them without nullable annotations.
        builder.Property(di => di.ApiKey)
            .IsRequired(false)
            .HasMaxLength(500);

        builder.Property(di => di.ProjectId)
            .IsRequired(false)
            .HasMaxLength(200);

        builder.Property(di => di.BaseFolder)
            .IsRequired(false)
            .HasMaxLength(500);

        builder.Property(di => di.AllowedFileTypes)
            .IsRequired(false)
            .HasMaxLength(500);

        builder.Property(di => di.RefreshToken)
            .IsRequired(false)
            .HasMaxLength(1000);

        // Indexes
        builder.HasIndex(di => new { di.OperatorId, di.Name })
            .IsUnique();

        builder.HasIndex(di => di.OperatorId);

        builder.HasIndex(di => di.IsActive);

        builder.HasIndex(di => di.LastSyncAt);

        // Relationships
        builder.HasOne(di => di.Operator)
            .WithMany()
            .HasForeignKey(di => di.OperatorId)
            .OnDelete(DeleteBehavior.Restrict); // Don't delete integrations when operator is deleted

        // Together with the folder-to-document cascade, a document is deleted whether its folder
        // or its whole integration is removed, giving documents two cascade paths.
        builder.HasMany(di => di.Folders)
            .WithOne(df => df.Integration)
            .HasForeignKey(df => df.IntegrationId)
            .OnDelete(DeleteBehavior.Cascade);

        builder.HasMany(di => di.Documents)
            .WithOne(sd => sd.Integration)
            .HasForeignKey(sd => sd.IntegrationId)
            .OnDelete(DeleteBehavior.Cascade);

        builder.HasMany(di => di.SyncLogs)
            .WithOne(sl => sl.Integration)
            .HasForeignKey(sl => sl.IntegrationId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}

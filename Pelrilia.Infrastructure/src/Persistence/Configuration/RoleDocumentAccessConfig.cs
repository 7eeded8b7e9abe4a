using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Pelrilia.Core.Domain.Schema;

namespace Pelrilia.Infrastructure.Persistence.Configuration;

/// <summary>
/// Grants roles access to synced documents within a tenant; assignments vanish when their document
/// is deleted.
/// </summary>
public class RoleDocumentAccessConfig : IEntityTypeConfiguration<RoleDocumentAccess>
{
    public void Configure(EntityTypeBuilder<RoleDocumentAccess> builder)
    {
        // Unique composite index: a role can only appear once per document
        builder.HasIndex(e => new { e.RoleId, e.DocumentId, e.TenantId })
            .IsUnique()
            .HasDatabaseName("IX_RoleDocumentAccess_RoleId_DocumentId_TenantId");

        // Query index: find all document assignments for a role
        builder.HasIndex(e => e.RoleId)
            .HasDatabaseName("IX_RoleDocumentAccess_RoleId");

        // Query index: find all role assignments for a document
        builder.HasIndex(e => e.DocumentId)
            .HasDatabaseName("IX_RoleDocumentAccess_DocumentId");

        // SyncedDocument relationship
        builder.HasOne(e => e.Document)
            .WithMany()
            .HasForeignKey(e => e.DocumentId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}

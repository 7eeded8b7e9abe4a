/*
 * Declares indexes for OperatorContact. The table mapping is left to convention.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Pelrilia.Domain.Schema;

namespace Pelrilia.Infrastructure.Persistence.Configuration;

public class OperatorContactConfig : IEntityTypeConfiguration<OperatorContact>
{
    public void Configure(EntityTypeBuilder<OperatorContact> builder)
    {
        builder.HasIndex(e => new { e.OperatorId, e.Type })
            .HasDatabaseName("IX_OperatorContact_OperatorId_ContactType");

        // Filtered index that holds only emergency rows. The filter is raw SQL, so it depends on
        // the column being named is_emergency.
        builder.HasIndex(e => e.IsEmergency)
            .HasDatabaseName("IX_OperatorContact_IsEmergency")
            .HasFilter("is_emergency = TRUE");

        // Same pattern as the emergency index: only active contacts are indexed.
        builder.HasIndex(e => e.IsActive)
            .HasDatabaseName("IX_OperatorContact_IsActive")
            .HasFilter("is_active = TRUE");
    }
}

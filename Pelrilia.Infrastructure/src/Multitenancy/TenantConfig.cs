/*
 * Maps tenants to the Tenants table in the multitenancy schema and limits the id column to 64
 * characters.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Pelrilia.Infrastructure.Multitenancy;

public class TenantConfig : IEntityTypeConfiguration<WMTenantInfo>
{
    public void Configure(EntityTypeBuilder<WMTenantInfo> builder)
    {
        builder.ToTable("Tenants", SchemaNames.MultiTenancy);
        builder.Property(t => t.Id).HasMaxLength(64);
    }
}

/*
 * Maps role claims into the identity schema's RoleClaims table, scoped per tenant through
 * Finbuckle, and adds a partial index over role, claim type and value that holds only rows whose
 * claim type is Permission.
 */
using Finbuckle.MultiTenant.EntityFrameworkCore.Extensions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Pelrilia.Infrastructure.Identity;

namespace Pelrilia.Infrastructure.Identity.Configurations;

public class ApplicationRoleClaimConfig : IEntityTypeConfiguration<ApplicationRoleClaim>
{
    public void Configure(EntityTypeBuilder<ApplicationRoleClaim> builder)
    {
        builder.ToTable("RoleClaims", SchemaNames.Identity).IsMultiTenant();

        builder
            .HasIndex(e => new
            {
                e.RoleId,
                e.ClaimType,
                e.ClaimValue,
            })
            .HasDatabaseName("IX_RoleClaims_RoleId_ClaimType_ClaimValue")
            .HasFilter("\"ClaimType\" = 'Permission'");
    }
}

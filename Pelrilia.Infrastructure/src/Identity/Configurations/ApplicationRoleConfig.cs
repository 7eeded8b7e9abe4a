/*
 * Maps roles into a tenant-scoped Roles table with an indexed operator column and an account type
 * stored as text with a database default.
 */
using Finbuckle.MultiTenant.EntityFrameworkCore.Extensions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Pelrilia.Infrastructure.Identity;
using Pelrilia.Shared.Authorization;

namespace Pelrilia.Infrastructure.Identity.Configurations;

public class ApplicationRoleConfig : IEntityTypeConfiguration<ApplicationRole>
{
    public void Configure(EntityTypeBuilder<ApplicationRole> builder)
    {
        // AdjustUniqueIndexes adds the tenant key to the unique indexes, so role names need only
        // be unique within one tenant.
        builder
            .ToTable("Roles", SchemaNames.Identity)
            .IsMultiTenant()
            .AdjustUniqueIndexes();

        builder.Property(r => r.OperatorId).HasColumnName("operator_id");
        builder.Property(r => r.DisplayName).HasMaxLength(256);

        // The enum is stored by member name, at most 32 characters, so renaming a member breaks
        // reading rows written under the old name.
        builder
            .Property(r => r.AccountType)
            .HasColumnName("account_type")
            .HasConversion<string>()
            .HasMaxLength(32)
            .HasDefaultValue(RoleAccountType.Admin);

        builder.HasIndex(r => r.OperatorId).HasDatabaseName("IX_Roles_OperatorId");
    }
}

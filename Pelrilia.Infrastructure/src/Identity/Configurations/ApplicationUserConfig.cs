/*
 * Maps users into a tenant-scoped Users table, bounds two identifier columns, sets a database
 * default for the email uniqueness lane, and adds partial indexes that hold only active users and
 * only mobile users.
 */
using Finbuckle.MultiTenant.EntityFrameworkCore.Extensions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Pelrilia.Infrastructure.Identity;

namespace Pelrilia.Infrastructure.Identity.Configurations;

public class ApplicationUserConfig : IEntityTypeConfiguration<ApplicationUser>
{
    public void Configure(EntityTypeBuilder<ApplicationUser> builder)
    {
        builder.ToTable("Users", SchemaNames.Identity)
            .IsMultiTenant();

        builder.Property(u => u.ObjectId).HasMaxLength(256);
        builder.Property(u => u.OperatorId).HasMaxLength(256);

        builder
            .Property(u => u.EmailUniquenessLane)
            .HasColumnName("email_uniqueness_lane")
            .HasDefaultValue((byte)0);

        // Only rows with the flag TRUE enter these indexes, so queries filtering on the false
        // value cannot use them.
        builder
            .HasIndex(e => e.IsActive)
            .HasDatabaseName("IX_Users_IsActive")
            .HasFilter("\"IsActive\" = TRUE");

        builder
            .HasIndex(e => e.IsMobileUser)
            .HasDatabaseName("IX_Users_IsMobileUser")
            .HasFilter("\"IsMobileUser\" = TRUE");
    }
}

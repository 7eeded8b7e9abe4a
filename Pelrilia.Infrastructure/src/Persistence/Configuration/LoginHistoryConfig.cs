/*
 * Maps LoginHistory to a table in the Pelrilia schema for Entity Framework Core. It caps the
 * lengths of the required user, email and address columns and indexes the columns that login
 * lookups filter or sort on.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Pelrilia.Domain.Schema;

namespace Pelrilia.Infrastructure.Persistence.Configuration;

public class LoginHistoryConfig : IEntityTypeConfiguration<LoginHistory>
{
    public void Configure(EntityTypeBuilder<LoginHistory> builder)
    {
        builder.ToTable("LoginHistory", SchemaNames.Pelrilia);

        builder.HasKey(x => x.Id);

        builder.Property(x => x.UserId)
            .IsRequired()
            .HasMaxLength(450);

        builder.Property(x => x.Email)
            .IsRequired()
            .HasMaxLength(256);

        builder.Property(x => x.IpAddress)
            .IsRequired()
            .HasMaxLength(50);

        // Indexes for common queries
        builder.HasIndex(x => x.UserId);
        builder.HasIndex(x => x.LoginAt);
        builder.HasIndex(x => new { x.Email, x.LoginAt });
        builder.HasIndex(x => x.IpAddress);
        builder.HasIndex(x => x.IsSuccess);
        builder.HasIndex(x => x.IsSuspicious);
        // IsDescending(false, true) keeps UserId ascending but CreatedOn descending, so one user's
        // rows can be read newest first straight from the index.
        builder.HasIndex(x => new { x.UserId, x.CreatedOn }).HasDatabaseName("IX_LoginHistory_UserId_CreatedOn").IsDescending(false, true);
        builder.HasIndex(x => new { x.IsSuccess, x.CreatedOn }).HasDatabaseName("IX_LoginHistory_IsSuccess_CreatedOn").IsDescending(false, true);
        // This single descending index on CreatedOn serves listings across all users, newest
        // first.
        builder.HasIndex(x => x.CreatedOn).HasDatabaseName("IX_LoginHistory_CreatedOn").IsDescending();
    }
}

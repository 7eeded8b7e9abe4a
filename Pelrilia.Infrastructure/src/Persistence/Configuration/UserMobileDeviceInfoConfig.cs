/*
 * Indexes mobile device rows so that each user registers a given DeviceId only once, with lookups
 * by device and by push token.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Pelrilia.Domain.Schema;

namespace Pelrilia.Infrastructure.Persistence.Configuration;

public class UserMobileDeviceInfoConfig : IEntityTypeConfiguration<UserMobileDeviceInfo>
{
    public void Configure(EntityTypeBuilder<UserMobileDeviceInfo> builder)
    {
        // Indexes
        builder.HasIndex(e => new { e.UserId, e.DeviceId }).IsUnique().HasDatabaseName("IX_OperatorUserDevice_User_DeviceId");
        builder.HasIndex(e => e.DeviceId).HasDatabaseName("IX_OperatorUserDevice_DeviceId");
        // The filter is raw SQL that names push_token, so it depends on that database column name;
        // rows without a token stay out of the index.
        builder.HasIndex(e => e.PushToken).HasFilter("push_token IS NOT NULL").HasDatabaseName("IX_OperatorUserDevice_PushToken");
    }
}

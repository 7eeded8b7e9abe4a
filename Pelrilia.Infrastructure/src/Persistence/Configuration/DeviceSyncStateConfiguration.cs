/*
 * Sets storage rules for per-device sync state: required user and device identifiers, optional
 * descriptive fields, required sync times, database defaults for the active flag and synced count,
 * and indexes for lookup by user, by user and device together, and by last sync time.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Pelrilia.Core.Domain.Schema;

namespace Pelrilia.Infrastructure.Persistence.Configuration;

/// <summary>
/// Entity configuration for DeviceSyncState
/// </summary>
public class DeviceSyncStateConfiguration : IEntityTypeConfiguration<DeviceSyncState>
{
    public void Configure(EntityTypeBuilder<DeviceSyncState> builder)
    {
        builder.HasKey(d => d.Id);

        // User and Device identification
        builder.Property(d => d.UserId)
            .IsRequired()
            .HasMaxLength(256);

        builder.Property(d => d.DeviceId)
            .IsRequired()
            .HasMaxLength(256);

        builder.Property(d => d.DeviceName)
            .IsRequired(false)
            .HasMaxLength(256);

        builder.Property(d => d.DeviceModel)
            .IsRequired(false)
            .HasMaxLength(256);

        // Sync tracking
        builder.Property(d => d.LastSyncTimestamp)
            .IsRequired();

        builder.Property(d => d.LastSyncAt)
            .IsRequired();

        builder.Property(d => d.IsActive)
            .IsRequired()
            .HasDefaultValue(true);

        builder.Property(d => d.TotalDocumentsSynced)
            .IsRequired()
            .HasDefaultValue(0);

        // Indexes for efficient queries
        builder.HasIndex(d => new { d.UserId, d.DeviceId })
            .IsUnique()
            .HasDatabaseName("IX_DeviceSyncState_UserId_DeviceId");

        builder.HasIndex(d => d.UserId)
            .HasDatabaseName("IX_DeviceSyncState_UserId");

        builder.HasIndex(d => d.LastSyncAt)
            .HasDatabaseName("IX_DeviceSyncState_LastSyncAt");
    }
}

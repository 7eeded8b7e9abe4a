/*
 * Persists, per tenant, one record of a user's device and how far it has synchronised, mapped by
 * EF Core to a table with snake_case columns. The public constructor starts a device as active
 * with no sync recorded. UpdateSyncState advances the progress after each sync, UpdateDeviceInfo
 * refreshes the descriptive fields, and Deactivate and Reactivate toggle whether the device counts
 * as active. Every mutator returns the same instance so calls can be chained.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Pelrilia.Domain.Common.Contracts;

namespace Pelrilia.Core.Domain.Schema
{
    [Table("DeviceSyncState", Schema = "Pelrilia")]
    public class DeviceSyncState : TenantEntity, IAggregateRoot
    {
        // Private constructor for EF Core
        private DeviceSyncState() { }

        // Public constructor for creating new device sync state
        public DeviceSyncState(
            string userId,
            string deviceId,
            string deviceName = null,
            string deviceModel = null)
        {
            UserId = userId;
            DeviceId = deviceId;
            DeviceName = deviceName;
            DeviceModel = deviceModel;
            // DateTime.MinValue is the earliest representable value, so any timestamp stored later
            // by UpdateSyncState compares greater than or equal to it.
            LastSyncTimestamp = DateTime.MinValue;
            LastSyncAt = DateTime.UtcNow;
            IsActive = true;
        }

        [Column("user_id")]
        [Required]
        [StringLength(256)]
        public string UserId { get; private set; }

        [Column("device_id")]
        [Required]
        [StringLength(256)]
        public string DeviceId { get; private set; }

        [Column("device_name")]
        [StringLength(256)]
        public string DeviceName { get; private set; }

        [Column("device_model")]
        [StringLength(256)]
        public string DeviceModel { get; private set; }

        [Column("last_sync_timestamp")]
        public DateTime LastSyncTimestamp { get; private set; }

        [Column("last_sync_at")]
        public DateTime LastSyncAt { get; private set; }

        [Column("is_active")]
        public bool IsActive { get; private set; }

        [Column("total_documents_synced")]
        public int TotalDocumentsSynced { get; private set; }

        /// <summary>
        /// Stores the caller's timestamp as given, stamps LastSyncAt with the current UTC time and
        /// adds to the running total: after counts of 5 and then 3, TotalDocumentsSynced is 8, and
        /// a negative count lowers it.
        /// </summary>
        public DeviceSyncState UpdateSyncState(DateTime syncTimestamp, int documentCount)
        {
            LastSyncTimestamp = syncTimestamp;
            LastSyncAt = DateTime.UtcNow;
            TotalDocumentsSynced += documentCount;
            return this;
        }

        public DeviceSyncState UpdateDeviceInfo(string deviceName, string deviceModel)
        {
            // Null or empty arguments leave the stored value in place, so this method cannot clear
            // a name or model.
            if (!string.IsNullOrEmpty(deviceName))
                DeviceName = deviceName;
            if (!string.IsNullOrEmpty(deviceModel))
                DeviceModel = deviceModel;
            return this;
        }

        public DeviceSyncState Deactivate()
        {
            IsActive = false;
            return this;
        }

        public DeviceSyncState Reactivate()
        {
            IsActive = true;
            // Unlike Deactivate, reactivating also refreshes LastSyncAt with the current UTC time.
            LastSyncAt = DateTime.UtcNow;
            return this;
        }
    }
}

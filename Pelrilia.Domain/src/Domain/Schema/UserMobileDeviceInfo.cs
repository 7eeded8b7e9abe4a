/*
 * A user's registered mobile device, tracking hardware and app details, the push token, login,
 * sync, activity and crash times, location, storage, and separate blocked, trusted and active
 * flags. Methods that record an event stamp the current UTC time, and each method returns the
 * instance for chaining. Because of the public setters, these methods are not the only way to
 * change the fields.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Pelrilia.Domain.Common.Contracts;

namespace Pelrilia.Domain.Schema;

/// <summary>
/// Información del dispositivo móvil registrado por usuario para tracking y administración.
/// </summary>
[Table("UserMobileDeviceInfo", Schema = "Pelrilia")]
public class UserMobileDeviceInfo : TenantEntity, IAggregateRoot
{
    private UserMobileDeviceInfo() { } // EF Constructor

    /// <summary>
    /// The two login times come from separate UtcNow reads, so FirstLoginAt and LastLoginAt can
    /// differ slightly; the device starts active, not blocked and not trusted.
    /// </summary>
    public UserMobileDeviceInfo(string userId, string deviceId, string? platform = null)
    {
        UserId = userId;
        DeviceId = deviceId;
        Platform = platform;
        IsActive = true;
        FirstLoginAt = DateTime.UtcNow;
        LastLoginAt = DateTime.UtcNow;
    }

    [Required]
    [StringLength(450)]
    [Column("user_id")]
    public string UserId { get; private set; } = null!;

    [Required]
    [StringLength(256)]
    [Column("device_id")]
    public string DeviceId { get; private set; } = null!;

    [StringLength(200)]
    [Column("device_name")]
    public string? DeviceName { get; set; }

    [StringLength(100)]
    [Column("device_model")]
    public string? DeviceModel { get; set; }

    [StringLength(100)]
    [Column("device_manufacturer")]
    public string? DeviceManufacturer { get; set; }

    [StringLength(20)]
    [Column("platform")]
    public string? Platform { get; set; }

    [StringLength(50)]
    [Column("os_version")]
    public string? OsVersion { get; set; }

    [StringLength(50)]
    [Column("app_version")]
    public string? AppVersion { get; set; }

    [StringLength(50)]
    [Column("build_number")]
    public string? BuildNumber { get; set; }

    [StringLength(50)]
    [Column("sdk_version")]
    public string? SdkVersion { get; set; }

    [Column("is_active")]
    public bool IsActive { get; set; } = true;

    [StringLength(500)]
    [Column("push_token")]
    public string? PushToken { get; set; }

    [Column("push_token_updated_at")]
    public DateTime? PushTokenUpdatedAt { get; set; }

    [Column("first_login_at")]
    public DateTime? FirstLoginAt { get; set; }

    [Column("last_login_at")]
    public DateTime? LastLoginAt { get; set; }

    [Column("last_sync_at")]
    public DateTime? LastSyncAt { get; set; }

    [Column("last_activity_at")]
    public DateTime? LastActivityAt { get; set; }

    [Column("last_crash_at")]
    public DateTime? LastCrashAt { get; set; }

    [StringLength(50)]
    [Column("ip_address")]
    public string? IpAddress { get; set; }

    [Column("location_latitude")]
    public double? LocationLatitude { get; set; }

    [Column("location_longitude")]
    public double? LocationLongitude { get; set; }

    [Column("is_blocked")]
    public bool IsBlocked { get; set; }

    [StringLength(500)]
    [Column("blocked_reason")]
    public string? BlockedReason { get; set; }

    [Column("blocked_at")]
    public DateTime? BlockedAt { get; set; }

    [Column("blocked_by")]
    public Guid? BlockedBy { get; set; }

    [Column("is_trusted")]
    public bool IsTrusted { get; set; }

    [Column("trusted_at")]
    public DateTime? TrustedAt { get; set; }

    [Column("storage_used_mb")]
    public long? StorageUsedMb { get; set; }

    [Column("storage_available_mb")]
    public long? StorageAvailableMb { get; set; }

    /// <summary>
    /// Null arguments keep the current values, so Update cannot clear a detail; Platform is not one
    /// of its parameters and is set only by the constructor or its public setter.
    /// </summary>
    public UserMobileDeviceInfo Update(
        string? deviceName = null,
        string? deviceModel = null,
        string? deviceManufacturer = null,
        string? osVersion = null,
        string? appVersion = null,
        string? buildNumber = null,
        string? sdkVersion = null)
    {
        if (deviceName is not null && DeviceName != deviceName) DeviceName = deviceName;
        if (deviceModel is not null && DeviceModel != deviceModel) DeviceModel = deviceModel;
        if (deviceManufacturer is not null && DeviceManufacturer != deviceManufacturer) DeviceManufacturer = deviceManufacturer;
        if (osVersion is not null && OsVersion != osVersion) OsVersion = osVersion;
        if (appVersion is not null && AppVersion != appVersion) AppVersion = appVersion;
        if (buildNumber is not null && BuildNumber != buildNumber) BuildNumber = buildNumber;
        if (sdkVersion is not null && SdkVersion != sdkVersion) SdkVersion = sdkVersion;
        return this;
    }

    /// <summary>
    /// Stamps PushTokenUpdatedAt even when the new token equals the stored one.
    /// </summary>
    public UserMobileDeviceInfo UpdatePushToken(string pushToken)
    {
        PushToken = pushToken;
        PushTokenUpdatedAt = DateTime.UtcNow;
        return this;
    }

    /// <summary>
    /// IpAddress is always overwritten, so calling RecordLogin() with no argument clears a
    /// previously stored address; FirstLoginAt is never touched here.
    /// </summary>
    public UserMobileDeviceInfo RecordLogin(string? ipAddress = null)
    {
        LastLoginAt = DateTime.UtcNow;
        IpAddress = ipAddress;
        return this;
    }

    /// <summary>
    /// RecordSync, RecordActivity and RecordCrash each only stamp their own time with UtcNow.
    /// </summary>
    public UserMobileDeviceInfo RecordSync()
    {
        LastSyncAt = DateTime.UtcNow;
        return this;
    }

    public UserMobileDeviceInfo RecordActivity()
    {
        LastActivityAt = DateTime.UtcNow;
        return this;
    }

    public UserMobileDeviceInfo RecordCrash()
    {
        LastCrashAt = DateTime.UtcNow;
        return this;
    }

    /// <summary>
    /// Both coordinates are assigned as given, so passing null for one clears it while the other
    /// changes.
    /// </summary>
    public UserMobileDeviceInfo UpdateLocation(double? latitude, double? longitude)
    {
        LocationLatitude = latitude;
        LocationLongitude = longitude;
        return this;
    }

    /// <summary>
    /// As with location, both values are replaced, nulls included.
    /// </summary>
    public UserMobileDeviceInfo UpdateStorage(long? usedMb, long? availableMb)
    {
        StorageUsedMb = usedMb;
        StorageAvailableMb = availableMb;
        return this;
    }

    /// <summary>
    /// Blocking leaves IsActive and IsTrusted unchanged; these three flags are independent of one
    /// another.
    /// </summary>
    public UserMobileDeviceInfo Block(string reason, Guid blockedBy)
    {
        IsBlocked = true;
        BlockedReason = reason;
        BlockedAt = DateTime.UtcNow;
        BlockedBy = blockedBy;
        return this;
    }

    /// <summary>
    /// Clears every blocking field, so the reason, time and blocker id of an earlier block are
    /// lost.
    /// </summary>
    public UserMobileDeviceInfo Unblock()
    {
        IsBlocked = false;
        BlockedReason = null;
        BlockedAt = null;
        BlockedBy = null;
        return this;
    }

    /// <summary>
    /// Calling Trust again moves TrustedAt to the later time; Untrust clears it.
    /// </summary>
    public UserMobileDeviceInfo Trust()
    {
        IsTrusted = true;
        TrustedAt = DateTime.UtcNow;
        return this;
    }

    public UserMobileDeviceInfo Untrust()
    {
        IsTrusted = false;
        TrustedAt = null;
        return this;
    }

    /// <summary>
    /// Activate and Deactivate touch only IsActive, not the blocked or trusted state.
    /// </summary>
    public UserMobileDeviceInfo Activate()
    {
        IsActive = true;
        return this;
    }

    public UserMobileDeviceInfo Deactivate()
    {
        IsActive = false;
        return this;
    }
}

/*
 * Records one login attempt: who tried, from which IP address, when, and whether it succeeded,
 * plus optional device, browser, location, session and risk details. The constructor fixes the
 * identity fields and stamps LoginAt with the current UTC time. The other fields are filled
 * afterwards, either through the chained Set methods, each of which returns the same instance, or
 * through their public setters. The identity and outcome fields have private setters, so they
 * cannot change after construction from outside the class.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Pelrilia.Domain.Common.Contracts;

namespace Pelrilia.Domain.Schema;

/// <summary>
/// Tracks login attempts and sessions for users/operators
/// </summary>
[Table("LoginHistory", Schema = "Pelrilia")]
public class LoginHistory : TenantEntity, IAggregateRoot
{
    [Column("user_id")]
    [Required]
    [StringLength(450)]
    public string UserId { get; private set; } = default!;

    [Column("email")]
    [Required]
    [StringLength(256)]
    public string Email { get; private set; } = default!;

    [Column("ip_address")]
    [Required]
    [StringLength(50)]
    public string IpAddress { get; private set; } = default!;

    [Column("login_at")]
    public DateTime LoginAt { get; private set; }

    [Column("is_success")]
    public bool IsSuccess { get; private set; }

    /// <summary>
    /// Optional; the constructor stores whatever is passed, whether or not the attempt succeeded.
    /// </summary>
    [Column("failure_reason")]
    [StringLength(500)]
    public string? FailureReason { get; private set; }

    [Column("device_id")]
    [StringLength(256)]
    public string? DeviceId { get; set; }

    [Column("device_type")]
    [StringLength(50)]
    public string? DeviceType { get; set; }

    [Column("device_model")]
    [StringLength(100)]
    public string? DeviceModel { get; set; }

    [Column("platform")]
    [StringLength(20)]
    public string? Platform { get; set; }

    [Column("os_version")]
    [StringLength(50)]
    public string? OsVersion { get; set; }

    [Column("app_version")]
    [StringLength(50)]
    public string? AppVersion { get; set; }

    [Column("build_number")]
    [StringLength(50)]
    public string? BuildNumber { get; set; }

    [Column("user_agent")]
    [StringLength(1000)]
    public string? UserAgent { get; set; }

    [Column("browser")]
    [StringLength(100)]
    public string? Browser { get; set; }

    [Column("browser_version")]
    [StringLength(50)]
    public string? BrowserVersion { get; set; }

    [Column("country")]
    [StringLength(100)]
    public string? Country { get; set; }

    [Column("city")]
    [StringLength(100)]
    public string? City { get; set; }

    /// <summary>
    /// Latitude and longitude are separate nullable doubles, so either one can be stored without
    /// the other.
    /// </summary>
    [Column("latitude")]
    public double? Latitude { get; set; }

    [Column("longitude")]
    public double? Longitude { get; set; }

    [Column("auth_method")]
    [StringLength(50)]
    public string? AuthMethod { get; set; }

    [Column("session_id")]
    [StringLength(256)]
    public string? SessionId { get; set; }

    [Column("token_expiry")]
    public DateTime? TokenExpiry { get; set; }

    [Column("is_suspicious")]
    public bool IsSuspicious { get; set; }

    [Column("suspicious_reason")]
    [StringLength(500)]
    public string? SuspiciousReason { get; set; }

    [Column("requires_verification")]
    public bool RequiresVerification { get; set; }

    [Column("is_blocked_device")]
    public bool IsBlockedDevice { get; set; }

    // Private constructor for EF Core
    private LoginHistory() { }

    /// <summary>
    /// LoginAt comes from the clock at construction, not from the caller, so the entry records when
    /// the object was created.
    /// </summary>
    public LoginHistory(
        string userId,
        string email,
        string ipAddress,
        bool isSuccess,
        string? failureReason = null)
    {
        UserId = userId;
        Email = email;
        IpAddress = ipAddress;
        LoginAt = DateTime.UtcNow;
        IsSuccess = isSuccess;
        FailureReason = failureReason;
    }

    /// <summary>
    /// Each Set method assigns all of its fields at once, so a null argument overwrites an existing
    /// value instead of keeping it, unlike the patch-style Update methods of the other entities.
    /// </summary>
    public LoginHistory SetDeviceInfo(
        string? deviceId,
        string? deviceType,
        string? deviceModel,
        string? platform,
        string? osVersion,
        string? appVersion,
        string? buildNumber)
    {
        DeviceId = deviceId;
        DeviceType = deviceType;
        DeviceModel = deviceModel;
        Platform = platform;
        OsVersion = osVersion;
        AppVersion = appVersion;
        BuildNumber = buildNumber;
        return this;
    }

    public LoginHistory SetBrowserInfo(string? userAgent, string? browser, string? browserVersion)
    {
        UserAgent = userAgent;
        Browser = browser;
        BrowserVersion = browserVersion;
        return this;
    }

    public LoginHistory SetLocationInfo(string? country, string? city, double? latitude, double? longitude)
    {
        Country = country;
        City = city;
        Latitude = latitude;
        Longitude = longitude;
        return this;
    }

    public LoginHistory SetAuthMethod(string? authMethod)
    {
        AuthMethod = authMethod;
        return this;
    }

    public LoginHistory SetSessionInfo(string? sessionId, DateTime? tokenExpiry)
    {
        SessionId = sessionId;
        TokenExpiry = tokenExpiry;
        return this;
    }

    /// <summary>
    /// Sets the flag and stores the reason, and a second call replaces the earlier reason. No
    /// method resets the flag; only the public setter can.
    /// </summary>
    public LoginHistory MarkAsSuspicious(string reason)
    {
        IsSuspicious = true;
        SuspiciousReason = reason;
        return this;
    }

    /// <summary>
    /// Only turns the flag on; RequiresVerification and IsBlockedDevice can otherwise change only
    /// through their public setters.
    /// </summary>
    public LoginHistory RequireVerification()
    {
        RequiresVerification = true;
        return this;
    }
}

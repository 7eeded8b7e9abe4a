// Login history rows (filled from LoginHistory by Mapster) and login statistics.
namespace Pelrilia.Application.Dto;

/// <summary>
/// Every string that must be present defaults to empty, and every optional detail is nullable, so a
/// row with no device, browser or location data still has non-null UserId, Email and IpAddress.
/// </summary>
public class LoginHistoryDto
{
    public Guid Id { get; set; }
    public string UserId { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string IpAddress { get; set; } = string.Empty;
    public DateTime LoginAt { get; set; }
    /// <summary>
    /// FailureReason sits beside IsSuccess as a nullable string, so a failed row may carry a reason
    /// while a successful one can leave it null.
    /// </summary>
    public bool IsSuccess { get; set; }
    public string? FailureReason { get; set; }
    public string? DeviceId { get; set; }
    public string? DeviceType { get; set; }
    public string? DeviceModel { get; set; }
    public string? Platform { get; set; }
    public string? OsVersion { get; set; }
    public string? AppVersion { get; set; }
    public string? BuildNumber { get; set; }
    public string? UserAgent { get; set; }
    public string? Browser { get; set; }
    public string? BrowserVersion { get; set; }
    public string? Country { get; set; }
    public string? City { get; set; }
    /// <summary>
    /// Latitude and Longitude are both nullable doubles, so a missing position is null rather than
    /// 0, which would be a real point.
    /// </summary>
    public double? Latitude { get; set; }
    public double? Longitude { get; set; }
    public string? AuthMethod { get; set; }
    public string? SessionId { get; set; }
    public DateTime? TokenExpiry { get; set; }
    public bool IsSuspicious { get; set; }
    public string? SuspiciousReason { get; set; }
    public bool RequiresVerification { get; set; }
    public bool IsBlockedDevice { get; set; }
}

/// <summary>
/// Totals over all stored logins; SuccessRate is a percentage rounded to two decimals, and the top
/// lists hold at most five entries.
/// </summary>
public class LoginStatsDto
{
    public int TotalLogins { get; set; }
    public int SuccessfulLogins { get; set; }
    public int FailedLogins { get; set; }
    public int SuspiciousLogins { get; set; }
    public int Last24HoursLogins { get; set; }
    public int Last7DaysLogins { get; set; }
    public int UniqueUsers { get; set; }
    /// <summary>
    /// By the rounding rule above, 2 successes in 3 logins read as 66.67, not 0.67.
    /// </summary>
    public double SuccessRate { get; set; }
    public List<CountryLoginStats> TopCountries { get; set; } = new();
    public List<DeviceLoginStats> TopDevices { get; set; } = new();
}

/// <summary>
/// An entry of TopCountries; Country never starts null because it defaults to empty.
/// </summary>
public class CountryLoginStats
{
    public string Country { get; set; } = string.Empty;
    public int Count { get; set; }
}

public class DeviceLoginStats
{
    public string DeviceType { get; set; } = string.Empty;
    public int Count { get; set; }
}

/*
 * Bundles credentials with optional device, location and push details into one immutable request
 * record.
 */
namespace Pelrilia.Application.Identity.Tokens;
/// <summary>
/// Only Email and Password are required; every other field defaults to null, so callers can omit
/// any of them.
/// </summary>
public record TokenRequest(string Email, string Password, string? DeviceId = null, string? DeviceModel = null, string? OsVersion = null, string? AppVersion = null, string? BuildNumber = null, string? DeviceType = null, string? Platform = null, string? UserAgent = null, double? Latitude = null, double? Longitude = null, string? Country = null, string? City = null, string? PushToken = null);

using Pelrilia.Domain.Schema;
using Pelrilia.Application.Common.Interfaces;

namespace Pelrilia.Application.Common.Interfaces;

/// <summary>
/// A single-device send returns one result, and every other send returns a list. Only title is
/// required; body, data, image URL and action URL are optional. Devices are addressed by push token
/// plus platform string, users by string id, and SendNotificationAsync picks both targets and
/// devices from the Notification itself.
/// </summary>
public interface IPushNotificationService : ITransientService
{
    /// <summary>
    /// Sends push notification to a specific device
    /// </summary>
    Task<PushNotificationResult> SendToDeviceAsync(
        string pushToken,
        string platform,
        string title,
        string? body = null,
        Dictionary<string, string>? data = null,
        string? imageUrl = null,
        string? actionUrl = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Sends push notification to multiple devices
    /// </summary>
    Task<List<PushNotificationResult>> SendToDevicesAsync(
        IEnumerable<(string pushToken, string platform)> devices,
        string title,
        string? body = null,
        Dictionary<string, string>? data = null,
        string? imageUrl = null,
        string? actionUrl = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Sends push notification to all devices of a user
    /// </summary>
    Task<List<PushNotificationResult>> SendToUserAsync(
        string userId,
        string title,
        string? body = null,
        Dictionary<string, string>? data = null,
        string? imageUrl = null,
        string? actionUrl = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Sends push notification to multiple users
    /// </summary>
    Task<List<PushNotificationResult>> SendToUsersAsync(
        IEnumerable<string> userIds,
        string title,
        string? body = null,
        Dictionary<string, string>? data = null,
        string? imageUrl = null,
        string? actionUrl = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Sends push notification based on Notification entity
    /// Handles both targeting users and sending via their registered devices
    /// </summary>
    Task<List<PushNotificationResult>> SendNotificationAsync(
        Notification notification,
        CancellationToken cancellationToken = default);
}

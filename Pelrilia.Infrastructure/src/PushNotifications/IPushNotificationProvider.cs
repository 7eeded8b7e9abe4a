using Pelrilia.Application.Common.Interfaces;
using Pelrilia.Domain.Schema;

namespace Pelrilia.Infrastructure.PushNotifications;

/// <summary>
/// Interface for push notification providers
/// </summary>
internal interface IPushNotificationProvider
{
    /// <summary>
    /// Send a push notification to a specific device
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
    /// Send push notifications to multiple devices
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
    /// Send push notification to all devices of a user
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
    /// Send push notification to multiple users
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
    /// Send push notification from a notification entity
    /// </summary>
    Task<List<PushNotificationResult>> SendNotificationAsync(
        Notification notification,
        CancellationToken cancellationToken = default);
}

/*
 * Routes push notifications for mobile devices to the single FCM provider, dropping any device
 * whose platform is not Android, iOS or iPhone. User-based sends read each user's active,
 * unblocked devices with push tokens from the read repository, turn them into (token, platform)
 * pairs and pass them through SendToDevicesAsync, so the platform filter and the empty check
 * happen in one place. Whole Notification entities skip that path: once the push-enabled and
 * active guard passes, they go straight to the provider.
 */
using Microsoft.Extensions.Logging;
using Pelrilia.Application.Common.Interfaces;
using Pelrilia.Application.Common.Persistence;
using Pelrilia.Domain.Schema;

namespace Pelrilia.Infrastructure.PushNotifications;

/// <summary>
/// Orchestrates push notification sending across different providers (Mobile, FCM, etc.)
/// Implements the Orchestrator pattern to delegate to provider-specific services.
/// </summary>
public class PushNotificationOrchestrator : IPushNotificationService, ITransientService
{
    /// <summary>
    /// Declared as the provider interface, but the constructor only accepts the concrete
    /// FcmPushNotificationService, so the container must register that concrete type.
    /// </summary>
    private readonly IPushNotificationProvider _fcmService;
    private readonly IReadRepository<UserMobileDeviceInfo> _deviceRepository;
    private readonly ILogger<PushNotificationOrchestrator> _logger;

    public PushNotificationOrchestrator(
        FcmPushNotificationService fcmService,
        IReadRepository<UserMobileDeviceInfo> deviceRepository,
        ILogger<PushNotificationOrchestrator> logger)
    {
        _fcmService = fcmService;
        _deviceRepository = deviceRepository;
        _logger = logger;
    }

    public async Task<PushNotificationResult> SendToDeviceAsync(
        string pushToken,
        string platform,
        string title,
        string? body = null,
        Dictionary<string, string>? data = null,
        string? imageUrl = null,
        string? actionUrl = null,
        CancellationToken cancellationToken = default)
    {
        // A null platform gives a null platformUpper, which matches no case and falls to the
        // unsupported branch. The match ignores case ("iOS" and "IOS" both match), but the
        // original platform string is what the provider receives.
        var platformUpper = platform?.ToUpperInvariant();
        
        return platformUpper switch
        {
            "ANDROID" or "IOS" or "IPHONE" => await _fcmService.SendToDeviceAsync(
                pushToken, platform!, title, body, data, imageUrl, actionUrl, cancellationToken),
            _ => new PushNotificationResult
            {
                Success = false,
                ErrorMessage = $"Unsupported platform: {platform}",
                PushToken = pushToken,
                Platform = platform
            }
        };
    }

    public async Task<List<PushNotificationResult>> SendToDevicesAsync(
        IEnumerable<(string pushToken, string platform)> devices,
        string title,
        string? body = null,
        Dictionary<string, string>? data = null,
        string? imageUrl = null,
        string? actionUrl = null,
        CancellationToken cancellationToken = default)
    {
        // Filter to only FCM supported devices (Android, iOS, iPhone from mobile apps)
        var fcmDevices = devices.Where(d => 
            d.platform?.ToUpperInvariant() == "ANDROID" || 
            d.platform?.ToUpperInvariant() == "IOS" || 
            d.platform?.ToUpperInvariant() == "IPHONE").ToList();

        // Returns before calling the provider at all when nothing is left after filtering,
        // including when the input itself was empty.
        if (!fcmDevices.Any())
        {
            _logger.LogInformation("No supported devices (Android/iOS) to send notifications to");
            return new List<PushNotificationResult>();
        }

        return await _fcmService.SendToDevicesAsync(
            fcmDevices,
            title,
            body,
            data,
            imageUrl,
            actionUrl,
            cancellationToken);
    }

    public async Task<List<PushNotificationResult>> SendToUserAsync(
        string userId,
        string title,
        string? body = null,
        Dictionary<string, string>? data = null,
        string? imageUrl = null,
        string? actionUrl = null,
        CancellationToken cancellationToken = default)
    {
        // Get user's devices with push tokens
        var devices = await _deviceRepository.ListAsync(
            new GetUserDevicesWithPushTokensSpecification(userId),
            cancellationToken);

        // A missing platform becomes "UNKNOWN", which the filter in SendToDevicesAsync then
        // removes, so such devices are never sent to.
        var deviceTokens = devices
            .Where(d => !string.IsNullOrEmpty(d.PushToken))
            .Select(d => (d.PushToken!, d.Platform ?? "UNKNOWN"))
            .ToList();

        return await SendToDevicesAsync(deviceTokens, title, body, data, imageUrl, actionUrl, cancellationToken);
    }

    public async Task<List<PushNotificationResult>> SendToUsersAsync(
        IEnumerable<string> userIds,
        string title,
        string? body = null,
        Dictionary<string, string>? data = null,
        string? imageUrl = null,
        string? actionUrl = null,
        CancellationToken cancellationToken = default)
    {
        // The repository is queried once per user, one after another. All device pairs are
        // gathered first and then sent in a single provider call. A user id that appears twice
        // adds its devices twice.
        var allDevices = new List<(string pushToken, string platform)>();

        foreach (var userId in userIds)
        {
            var devices = await _deviceRepository.ListAsync(
                new GetUserDevicesWithPushTokensSpecification(userId),
                cancellationToken);

            var deviceTokens = devices
                .Where(d => !string.IsNullOrEmpty(d.PushToken))
                .Select(d => (d.PushToken!, d.Platform ?? "UNKNOWN"));

            allDevices.AddRange(deviceTokens);
        }

        return await SendToDevicesAsync(allDevices, title, body, data, imageUrl, actionUrl, cancellationToken);
    }

    public async Task<List<PushNotificationResult>> SendNotificationAsync(
        Notification notification,
        CancellationToken cancellationToken = default)
    {
        // An inactive or non-push notification returns an empty list and is never passed to the
        // provider.
        if (!notification.IsPushEnabled || !notification.IsActive)
        {
            _logger.LogDebug("Notification {NotificationId} is not push enabled or not active", notification.Id);
            return new List<PushNotificationResult>();
        }

        // FCM service handles built-in notifications (Android, iOS, iPhone from mobile apps)
        var results = await _fcmService.SendNotificationAsync(notification, cancellationToken);

        // The success and failure counts each walk the results list separately, so together they
        // always add up to results.Count.
        _logger.LogInformation(
            "Sent push notification {NotificationId} to {TotalDevices} devices. Success: {SuccessCount}, Failed: {FailedCount}",
            notification.Id,
            results.Count,
            results.Count(r => r.Success),
            results.Count(r => !r.Success));

        return results;
    }
}

/*
 * Sends one broadcast push notification to every user of an operator. The handler first settles
 * which operator to target, then loads that operator's users and counts their active devices that
 * have push tokens. It saves a Notification that carries the request data and the target user ids,
 * passes it to the push service, and logs totals, a per-platform breakdown and each failure.
 * Finally it marks the notification sent and saves it again. The same file holds the device and
 * integration specifications that these handlers use to query.
 */
using MediatR;
using Microsoft.Extensions.Logging;
using System.Text.Json;
using Pelrilia.Application.Common.Exceptions;
using Pelrilia.Application.Common.Interfaces;
using Pelrilia.Application.Common.Persistence;
using Pelrilia.Application.Identity.Users;
using Pelrilia.Domain.Schema;
using Ardalis.Specification;

namespace Pelrilia.Application.Requests.PushNotifications;

/// <summary>
/// Handles requests to send push notifications to operators.
/// </summary>
public class SendPushNotificationToOperatorRequestHandler : IRequestHandler<SendPushNotificationToOperatorRequest, SendPushNotificationToOperatorResult>
{
    private readonly IPushNotificationService _pushNotificationService;
    private readonly IUserService _userService;
    private readonly ICurrentUser _currentUser;
    private readonly IReadRepository<UserMobileDeviceInfo> _deviceRepository;
    private readonly IReadRepository<Operator> _operatorRepository;
    private readonly IRepository<Notification> _notificationRepository;
    private readonly ILogger<SendPushNotificationToOperatorRequestHandler> _logger;

    public SendPushNotificationToOperatorRequestHandler(
        IPushNotificationService pushNotificationService,
        IUserService userService,
        ICurrentUser currentUser,
        IReadRepository<UserMobileDeviceInfo> deviceRepository,
        IReadRepository<Operator> operatorRepository,
        IRepository<Notification> notificationRepository,
        ILogger<SendPushNotificationToOperatorRequestHandler> logger)
    {
        _pushNotificationService = pushNotificationService;
        _userService = userService;
        _currentUser = currentUser;
        _deviceRepository = deviceRepository;
        _operatorRepository = operatorRepository;
        _notificationRepository = notificationRepository;
        _logger = logger;
    }

    /// <summary>
    /// An Admin may target any operator named in the request. Any other caller may name only the
    /// operator resolved for them, and gets UnauthorizedException if the ids differ. When no
    /// OperatorId is given, the caller's own operator is used.
    /// </summary>
    public async Task<SendPushNotificationToOperatorResult> Handle(SendPushNotificationToOperatorRequest request, CancellationToken cancellationToken)
    {
        Guid operatorId;
        if (request.OperatorId.HasValue)
        {
            if (_currentUser.IsInRole("Admin"))
            {
                operatorId = request.OperatorId.Value;
            }
            else
            {
                var currentOperatorId = await PushNotificationOperatorAccess.ResolveCurrentUserOperatorIdAsync(_currentUser, _userService, cancellationToken);
                if (request.OperatorId.Value != currentOperatorId)
                {
                    throw new UnauthorizedException("You can only send push notifications to your own operator.");
                }
                operatorId = request.OperatorId.Value;
            }
        }
        else
        {
            operatorId = await PushNotificationOperatorAccess.ResolveCurrentUserOperatorIdAsync(_currentUser, _userService, cancellationToken);
        }

        // Get all users for the operator
        var users = await _userService.GetUsersWithOperatorAsync(operatorId.ToString(), cancellationToken);

        // With no users, the handler returns an all-zero result at once. No Notification is saved
        // and the push service is not called.
        if (users.Count == 0)
        {
            _logger.LogWarning("No users found for operator {OperatorId}", operatorId);
            return new SendPushNotificationToOperatorResult
            {
                TotalUsers = 0,
                TotalDevices = 0,
                SuccessCount = 0,
                FailedCount = 0,
                Results = new List<PushNotificationResult>()
            };
        }

        // The ids are kept as strings because the device specification compares them with
        // UserMobileDeviceInfo.UserId. The same list is also stored as the notification's
        // TargetUserIds.
        var userIds = users.Select(u => u.Id.ToString()).ToList();

        // Get tenant from current user
        var tenantId = _currentUser.GetTenant();

        // Get operator logo for notification image
        var operatorEntity = await _operatorRepository.FirstOrDefaultAsync(
            new Operators.OperatorByIdSpecification(operatorId, tenantId),
            cancellationToken);
        // The operator is looked up within the caller's tenant. If it is not found there, ImageUrl
        // stays null and sending goes on without an image.
        var operatorLogoUrl = operatorEntity?.LogoUrl;

        // Count total devices
        var totalDevices = 0;
        // This issues one device query per user, so the work grows with the operator's user count.
        foreach (var userId in userIds)
        {
            var devices = await _deviceRepository.ListAsync(
                new GetUserDevicesWithPushTokensSpecification(userId), cancellationToken);
            // totalDevices is the device count reported in the logs and the result. It can differ
            // from the number of send results that the push service returns, which the success and
            // failure counts are based on.
            totalDevices += devices.Count(d => !string.IsNullOrEmpty(d.PushToken));
        }

        // Convert data dictionary to JsonDocument for Payload
        JsonDocument? payloadDocument;
        // The request data is serialized to a JSON string and parsed back into a JsonDocument.
        // When Data is null or empty, an empty JSON object is stored instead, so Payload is never
        // null.
        if (request.Data != null && request.Data.Count > 0)
        {
            var jsonString = JsonSerializer.Serialize(request.Data);
            payloadDocument = JsonDocument.Parse(jsonString);
        }
        else
        {
            payloadDocument = JsonDocument.Parse("{}");
        }

        // Convert user IDs to JsonDocument for TargetUserIds
        var userIdsJsonString = JsonSerializer.Serialize(userIds);
        // TargetUserIds becomes a JSON array of the user id strings, for example ["id1","id2"].
        var userIdsDocument = JsonDocument.Parse(userIdsJsonString);

        // Create notification
        var notification = new Notification(
            operatorId,
            request.Title,
            request.Body,
            "Broadcast",
            request.MessageType,
            request.Module)
        {
            Priority = "Normal",
            ActionUrl = request.ActionUrl,
            ImageUrl = operatorLogoUrl,
            Payload = payloadDocument,
            TargetUserIds = userIdsDocument
        };

        // The notification is added before sending and updated after MarkSent. If sending throws,
        // the update is never reached, so the stored notification is not marked sent.
        await _notificationRepository.AddAsync(notification, cancellationToken);

        // Log device breakdown by platform
        var devicesByPlatform = new Dictionary<string, int>();
        // This loop runs the same per-user device query a second time, only to build the platform
        // breakdown for the log.
        foreach (var userId in userIds)
        {
            var devices = await _deviceRepository.ListAsync(
                new GetUserDevicesWithPushTokensSpecification(userId), cancellationToken);
            foreach (var device in devices.Where(d => !string.IsNullOrEmpty(d.PushToken)))
            {
                // Uppercasing merges spellings such as "android" and "Android" into one key.
                // Devices with a null platform are counted under UNKNOWN.
                var platform = device.Platform?.ToUpperInvariant() ?? "UNKNOWN";
                devicesByPlatform[platform] = devicesByPlatform.GetValueOrDefault(platform, 0) + 1;
            }
        }

        _logger.LogInformation(
            "Sending push notification to operator {OperatorId}: Notification {NotificationId}, Title: {Title}, " +
            "{TotalUsers} users, {TotalDevices} total devices. " +
            "Device breakdown: {DeviceBreakdown}",
            operatorId, notification.Id, request.Title, users.Count, totalDevices,
            string.Join(", ", devicesByPlatform.Select(kvp => $"{kvp.Key}: {kvp.Value}")));

        // Send notification
        var results = await _pushNotificationService.SendNotificationAsync(notification, cancellationToken);

        // These counts come from the push service's results, one per delivery attempt, not from
        // totalDevices.
        var successCount = results.Count(r => r.Success);
        var failedCount = results.Count(r => !r.Success);

        // Group results by platform for detailed logging
        var androidResults = results.Where(r => r.Platform?.ToUpperInvariant() == "ANDROID").ToList();
        // Platform matching ignores case, and both "IOS" and "IPHONE" count as iOS.
        var iosResults = results.Where(r => r.Platform?.ToUpperInvariant() == "IOS" || r.Platform?.ToUpperInvariant() == "IPHONE").ToList();
        var otherResults = results.Where(r => r.Platform == null || (r.Platform.ToUpperInvariant() != "ANDROID" && r.Platform.ToUpperInvariant() != "IOS" && r.Platform.ToUpperInvariant() != "IPHONE")).ToList();

        // Count the successes/failures for each platform
        var fcmAndroidSuccess = androidResults.Count(r => r.Success);
        var fcmAndroidFailed = androidResults.Count(r => !r.Success);
        var fcmIosSuccess = iosResults.Count(r => r.Success);
        var fcmIosFailed = iosResults.Count(r => !r.Success);

        _logger.LogInformation(
            "Push notification delivery completed for operator {OperatorId}, Notification {NotificationId}: " +
            "Total - Success: {SuccessCount}/{TotalDevices}, Failed: {FailedCount}/{TotalDevices}. " +
            "FCM (Android) - Success: {FcmAndroidSuccess}/{AndroidTotal}, Failed: {FcmAndroidFailed}/{AndroidTotal}. " +
            "FCM (iOS) - Success: {FcmIosSuccess}/{IosTotal}, Failed: {FcmIosFailed}/{IosTotal}",
            operatorId, notification.Id, successCount, totalDevices, failedCount, totalDevices,
            fcmAndroidSuccess, androidResults.Count, fcmAndroidFailed, androidResults.Count,
            fcmIosSuccess, iosResults.Count, fcmIosFailed, iosResults.Count);

        // Log failed attempts with details
        var failedResults = results.Where(r => !r.Success).ToList();
        if (failedResults.Any())
        {
            foreach (var failedResult in failedResults)
            {
                // The provider is logged as "FCM" for every failure, whatever the platform.
                var provider = "FCM";
                _logger.LogWarning(
                    "Push notification delivery failed - Provider: {Provider}, Platform: {Platform}, Token: {Token}, Error: {Error}",
                    provider,
                    failedResult.Platform ?? "UNKNOWN",
                    failedResult.PushToken ?? "N/A",
                    failedResult.ErrorMessage ?? "Unknown error");
            }
        }

        // Update notification status
        notification.MarkSent();
        // MarkSent runs even when some or all deliveries failed. The failures show up only in the
        // logs and in the returned counts and results.
        await _notificationRepository.UpdateAsync(notification, cancellationToken);

        return new SendPushNotificationToOperatorResult
        {
            TotalUsers = users.Count,
            TotalDevices = totalDevices,
            SuccessCount = successCount,
            FailedCount = failedCount,
            Results = results
        };
    }
}

/// <summary>
/// Specification to get user devices with push tokens.
/// </summary>
internal class GetUserDevicesWithPushTokensSpecification : Specification<UserMobileDeviceInfo>
{
    public GetUserDevicesWithPushTokensSpecification(string userId)
    {
        // A device qualifies only if it belongs to the user, is active, is not blocked and has a
        // non-empty push token.
        Query.Where(d => d.UserId == userId && d.IsActive && !d.IsBlocked && !string.IsNullOrEmpty(d.PushToken));
    }
}

/// <summary>
/// Specification to get push notification integration by ID.
/// </summary>
internal class GetPushNotificationIntegrationByIdSpecification : Specification<PushNotificationIntegration>
{
    public GetPushNotificationIntegrationByIdSpecification(Guid id, string tenantId)
    {
        Query.Where(i => i.Id == id);

        // An empty or null tenant id skips the tenant filter, so the lookup then matches on Id
        // alone.
        if (!string.IsNullOrEmpty(tenantId))
        {
            Query.Where(i => i.TenantId == tenantId);
        }
    }
}

/// <summary>
/// Specification to get devices by user IDs.
/// </summary>
internal class GetDevicesByUserIdsSpecification : Specification<UserMobileDeviceInfo>
{
    public GetDevicesByUserIdsSpecification(List<string> userIds, string tenantId)
    {
        // A device matches when its UserId appears in the list, so an empty list matches nothing.
        // Unlike GetUserDevicesWithPushTokensSpecification, this does not exclude blocked devices
        // or devices without a push token.
        Query.Where(d => userIds.Contains(d.UserId));
        if (!string.IsNullOrEmpty(tenantId))
        {
            Query.Where(d => d.TenantId == tenantId);
        }
        Query.Where(d => d.IsActive); // Only active devices
    }
}

/// <summary>
/// Specification to get push notification integration by operator ID and provider.
/// </summary>
internal class GetPushNotificationIntegrationByOperatorAndProviderSpecification : Specification<PushNotificationIntegration>
{
    public GetPushNotificationIntegrationByOperatorAndProviderSpecification(Guid operatorId, string provider, string tenantId)
    {
        Query.Where(i => i.OperatorId == operatorId && i.Provider == provider);

        // As in the by-id specification, an empty tenant id drops the tenant condition.
        if (!string.IsNullOrEmpty(tenantId))
        {
            Query.Where(i => i.TenantId == tenantId);
        }
    }
}

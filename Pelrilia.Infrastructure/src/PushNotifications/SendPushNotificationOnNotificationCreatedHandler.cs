/*
 * Handles the MediatR event raised when a Notification entity is created. For a push-enabled,
 * active notification, it asks the push notification service to send it and logs how many sends
 * succeeded and how many failed, along with the error messages of the failures. Any exception from
 * sending is logged and not passed on, so the publisher never sees a push failure.
 */
using MediatR;
using Microsoft.Extensions.Logging;
using Pelrilia.Application.Common.Events;
using Pelrilia.Application.Common.Interfaces;
using Pelrilia.Domain.Common.Events;
using Pelrilia.Domain.Schema;

namespace Pelrilia.Infrastructure.PushNotifications;

/// <summary>
/// Handler that sends push notifications when a notification is created.
/// </summary>
public class SendPushNotificationOnNotificationCreatedHandler 
    : INotificationHandler<EventNotification<EntityCreatedEvent<Notification>>>
{
    private readonly IPushNotificationService _pushNotificationService;
    private readonly ILogger<SendPushNotificationOnNotificationCreatedHandler> _logger;

    public SendPushNotificationOnNotificationCreatedHandler(
        IPushNotificationService pushNotificationService,
        ILogger<SendPushNotificationOnNotificationCreatedHandler> logger)
    {
        _pushNotificationService = pushNotificationService;
        _logger = logger;
    }

    public async Task Handle(
        EventNotification<EntityCreatedEvent<Notification>> notification,
        CancellationToken cancellationToken)
    {
        // The created entity sits inside the wrapped domain event and is read from there.
        var notificationEntity = notification.Event.Entity;

        // The orchestrator runs this same check, but testing it here skips the service call and
        // the try block entirely.
        if (!notificationEntity.IsPushEnabled || !notificationEntity.IsActive)
        {
            _logger.LogDebug("Notification {NotificationId} is not push enabled or not active, skipping push notification", notificationEntity.Id);
            return;
        }

        try
        {
            var results = await _pushNotificationService.SendNotificationAsync(notificationEntity, cancellationToken);
            
            var successCount = results.Count(r => r.Success);
            var failureCount = results.Count(r => !r.Success);

            _logger.LogInformation(
                "Push notifications sent for notification {NotificationId}. Success: {SuccessCount}, Failed: {FailureCount}",
                notificationEntity.Id,
                successCount,
                failureCount);

            // Failed results whose ErrorMessage is null add an empty segment when joined with ";
            // ".
            if (failureCount > 0)
            {
                var errors = results.Where(r => !r.Success).Select(r => r.ErrorMessage).ToList();
                _logger.LogWarning("Some push notifications failed for notification {NotificationId}. Errors: {Errors}",
                    notificationEntity.Id,
                    string.Join("; ", errors));
            }
        }
        catch (Exception ex)
        {
            // Cancellation surfaces as an Exception too, so a cancelled send is also caught here
            // and logged as an error.
            _logger.LogError(ex, "Error sending push notifications for notification {NotificationId}", notificationEntity.Id);
            // Don't rethrow - we don't want push notification failures to break the notification creation
        }
    }
}

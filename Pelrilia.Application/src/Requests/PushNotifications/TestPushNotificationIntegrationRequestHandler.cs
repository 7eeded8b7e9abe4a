/*
 * Tests a push notification integration by sending one fixed test message to a push token the
 * caller supplies. The integration is loaded within the caller's tenant, and non-admin callers
 * must own it. A disabled integration or a missing token returns a failed result without sending
 * anything. After a send attempt, the outcome is recorded on the integration, its error state is
 * set or cleared, and it is saved. Exceptions are turned into a failed result instead of being
 * thrown.
 */
using MediatR;
using Microsoft.Extensions.Logging;
using Pelrilia.Application.Common.Exceptions;
using Pelrilia.Application.Common.Interfaces;
using Pelrilia.Application.Common.Persistence;
using Pelrilia.Application.Identity.Users;
using Pelrilia.Domain.Schema;
using Ardalis.Specification;

namespace Pelrilia.Application.Requests.PushNotifications;

/// <summary>
/// Handles request to test a push notification integration.
/// </summary>
public class TestPushNotificationIntegrationRequestHandler : IRequestHandler<TestPushNotificationIntegrationRequest, TestPushNotificationResult>
{
    private readonly IRepository<PushNotificationIntegration> _repository;
    private readonly IPushNotificationService _pushNotificationService;
    private readonly ICurrentUser _currentUser;
    private readonly IUserService _userService;
    private readonly ILogger<TestPushNotificationIntegrationRequestHandler> _logger;

    public TestPushNotificationIntegrationRequestHandler(
        IRepository<PushNotificationIntegration> repository,
        IPushNotificationService pushNotificationService,
        ICurrentUser currentUser,
        IUserService userService,
        ILogger<TestPushNotificationIntegrationRequestHandler> logger)
    {
        _repository = repository;
        _pushNotificationService = pushNotificationService;
        _currentUser = currentUser;
        _userService = userService;
        _logger = logger;
    }

    public async Task<TestPushNotificationResult> Handle(TestPushNotificationIntegrationRequest request, CancellationToken cancellationToken)
    {
        var integration = await _repository.FirstOrDefaultAsync(
            new GetPushNotificationIntegrationByIdSpecification(request.Id, _currentUser.GetTenant()), cancellationToken);

        if (integration == null)
        {
            throw new NotFoundException("Push notification integration not found");
        }

        // Admins skip the ownership check. Other callers have their operator resolved and checked
        // against the integration before anything is sent.
        if (!_currentUser.IsInRole("Admin"))
        {
            var operatorId = await PushNotificationOperatorAccess.ResolveCurrentUserOperatorIdAsync(_currentUser, _userService, cancellationToken);
            PushNotificationOperatorAccess.EnsureNonAdminOwnsIntegration(_currentUser, operatorId, integration);
        }

        // Both of these early exits return Success = false with an error text. They do not send,
        // and they do not record anything on the integration.
        if (!integration.IsEnabled)
        {
            return new TestPushNotificationResult
            {
                Success = false,
                Error = "Integration is not enabled"
            };
        }

        if (string.IsNullOrEmpty(request.TestPushToken))
        {
            return new TestPushNotificationResult
            {
                Success = false,
                Error = "Test push token is required"
            };
        }

        // Determine platform from provider or request
        // FCM can send to both Android and iOS devices, so we'll use the platform from request
        // or default to Android for FCM
        var testPlatform = request.TestPlatform ?? (integration.Provider == "FCM" ? "Android" : "iOS");

        // The platform is the request's TestPlatform when given. Otherwise it defaults to Android
        // for the FCM provider and to iOS for any other provider.
        try
        {
            // Send test notification
            var result = await _pushNotificationService.SendToDeviceAsync(
                request.TestPushToken,
                testPlatform,
                "Test Notification",
                "This is a test push notification from Pelrilia",
                cancellationToken: cancellationToken);

            // Record test result
            integration.RecordTest(DateTime.UtcNow, result.Success ? "Success" : result.ErrorMessage);
            // RecordTest stores "Success" or the service's error message, which may be null. A
            // failure also records an error, with "Unknown error" used when the message is null. A
            // success clears any earlier error.
            if (!result.Success)
            {
                integration.RecordError(result.ErrorMessage ?? "Unknown error", DateTime.UtcNow);
            }
            else
            {
                integration.ClearError();
            }

            await _repository.UpdateAsync(integration, cancellationToken);

            return new TestPushNotificationResult
            {
                Success = result.Success,
                Message = result.Success ? "Test notification sent successfully" : null,
                Error = result.ErrorMessage
            };
        }
        catch (Exception ex)
        {
            // Any exception from the try block is logged, recorded as the integration's error,
            // saved, and returned as a failed result. It does not reach the caller as an
            // exception.
            _logger.LogError(ex, "Error testing push notification integration {IntegrationId}", request.Id);
            integration.RecordError(ex.Message, DateTime.UtcNow);
            await _repository.UpdateAsync(integration, cancellationToken);
            return new TestPushNotificationResult
            {
                Success = false,
                Error = ex.Message
            };
        }
    }
}

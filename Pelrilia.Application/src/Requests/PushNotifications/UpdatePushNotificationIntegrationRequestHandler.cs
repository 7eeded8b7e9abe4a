/*
 * Updates an existing push notification integration in the caller's tenant and returns the same
 * Id. It loads the entity by Id, makes sure a non-admin owns it, applies provider settings and the
 * enabled flag, then saves it. Ownership uses PushNotificationOperatorAccess in the same way as
 * the single-item read.
 */
using MediatR;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Pelrilia.Application.Common.Persistence;
using Pelrilia.Application.Common.Interfaces;
using Pelrilia.Application.Common.Exceptions;
using Pelrilia.Application.Identity.Users;
using Pelrilia.Domain.Schema;

namespace Pelrilia.Application.Requests.PushNotifications;

public class UpdatePushNotificationIntegrationRequestHandler : IRequestHandler<UpdatePushNotificationIntegrationRequest, Guid>
{
    private readonly IRepository<PushNotificationIntegration> _repository;
    private readonly ICurrentUser _currentUser;
    private readonly ICredentialEncryptionService _encryptionService;
    private readonly IUserService _userService;
    private readonly ILogger<UpdatePushNotificationIntegrationRequestHandler> _logger;

    public UpdatePushNotificationIntegrationRequestHandler(
        IRepository<PushNotificationIntegration> repository,
        ICurrentUser currentUser,
        ICredentialEncryptionService encryptionService,
        IUserService userService,
        ILogger<UpdatePushNotificationIntegrationRequestHandler> logger)
    {
        _repository = repository;
        _currentUser = currentUser;
        _encryptionService = encryptionService;
        _userService = userService;
        _logger = logger;
    }

    public async Task<Guid> Handle(UpdatePushNotificationIntegrationRequest request, CancellationToken cancellationToken)
    {
        var tenant = _currentUser.GetTenant();
        // A missing or other-tenant Id raises NotFoundException before any role or operator check
        // runs.
        var spec = new GetPushNotificationIntegrationByIdSpecification(request.Id, tenant);
        var integration = await _repository.FirstOrDefaultAsync(spec, cancellationToken);

        if (integration is null)
        {
            throw new NotFoundException("Push notification integration not found");
        }

        if (!_currentUser.IsInRole("Admin"))
        {
            var resolvedOperatorId = await PushNotificationOperatorAccess.ResolveCurrentUserOperatorIdAsync(
                _currentUser,
                _userService,
                cancellationToken);
            PushNotificationOperatorAccess.EnsureNonAdminOwnsIntegration(_currentUser, resolvedOperatorId, integration);
        }

        // The branch follows the stored provider, not anything in the request, and matches "FCM"
        // exactly. Every FCM update passes all four settings, and an absent service account JSON
        // reaches UpdateFcmConfig as null.
        if (integration.Provider == "FCM")
        {
            var encryptedJson = !string.IsNullOrEmpty(request.FcmServiceAccountJson)
                ? _encryptionService.Encrypt(request.FcmServiceAccountJson)
                : null;

            integration.UpdateFcmConfig(
                request.FcmServerKey,
                request.FcmSenderId,
                request.FcmProjectId,
                encryptedJson);
        }

        // IsEnabled is tri-state: null leaves the current state untouched, true calls Enable and
        // false calls Disable.
        if (request.IsEnabled.HasValue)
        {
            if (request.IsEnabled.Value)
                integration.Enable();
            else
                integration.Disable();
        }

        // This is the handler's single save, made only after every change above has been applied.
        await _repository.UpdateAsync(integration, cancellationToken);

        _logger.LogInformation("Updated push notification integration {IntegrationId}", request.Id);

        return integration.Id;
    }
}

/*
 * Sets a push notification integration's enabled state to the value given in the request. The
 * integration is loaded by id within the caller's tenant, and NotFoundException is thrown if it is
 * missing. Non-admin callers must pass the operator ownership check before any change is made. The
 * handler then calls Enable or Disable, logs the change, saves the integration and returns its id.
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
/// Handles request to toggle push notification integration enabled status.
/// </summary>
public class TogglePushNotificationIntegrationStatusRequestHandler : IRequestHandler<TogglePushNotificationIntegrationStatusRequest, Guid>
{
    private readonly IRepository<PushNotificationIntegration> _repository;
    private readonly ICurrentUser _currentUser;
    private readonly IUserService _userService;
    private readonly ILogger<TogglePushNotificationIntegrationStatusRequestHandler> _logger;

    public TogglePushNotificationIntegrationStatusRequestHandler(
        IRepository<PushNotificationIntegration> repository,
        ICurrentUser currentUser,
        IUserService userService,
        ILogger<TogglePushNotificationIntegrationStatusRequestHandler> logger)
    {
        _repository = repository;
        _currentUser = currentUser;
        _userService = userService;
        _logger = logger;
    }

    public async Task<Guid> Handle(TogglePushNotificationIntegrationStatusRequest request, CancellationToken cancellationToken)
    {
        var integration = await _repository.FirstOrDefaultAsync(
            new GetPushNotificationIntegrationByIdSpecification(request.Id, _currentUser.GetTenant()), cancellationToken);

        if (integration == null)
        {
            throw new NotFoundException("Push notification integration not found");
        }

        // Only callers outside the Admin role are checked for ownership, so an Admin can change
        // any integration the tenant-scoped lookup finds.
        if (!_currentUser.IsInRole("Admin"))
        {
            var operatorId = await PushNotificationOperatorAccess.ResolveCurrentUserOperatorIdAsync(_currentUser, _userService, cancellationToken);
            PushNotificationOperatorAccess.EnsureNonAdminOwnsIntegration(_currentUser, operatorId, integration);
        }

        // The new state comes from request.IsEnabled rather than being flipped. A repeated request
        // therefore calls the same method again and saves again.
        if (request.IsEnabled)
        {
            integration.Enable();
            _logger.LogInformation("Enabled push notification integration {IntegrationId}", request.Id);
        }
        else
        {
            integration.Disable();
            _logger.LogInformation("Disabled push notification integration {IntegrationId}", request.Id);
        }

        await _repository.UpdateAsync(integration, cancellationToken);
        // The returned id is the stored integration's id, which the lookup has already matched to
        // request.Id.
        return integration.Id;
    }
}

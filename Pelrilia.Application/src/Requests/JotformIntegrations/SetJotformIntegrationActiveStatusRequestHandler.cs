using MediatR;
using Microsoft.Extensions.Logging;
using Pelrilia.Application.Common.Exceptions;
using Pelrilia.Application.Common.Interfaces;
using Pelrilia.Application.Common.Persistence;
using Pelrilia.Application.Common.Specification;
using Pelrilia.Application.Identity.Users;
using Pelrilia.Core.Domain.Schema;

namespace Pelrilia.Application.Requests.JotformIntegrations;

/// <summary>
/// Handler for setting the active status of a Jotform integration.
/// </summary>
public class SetJotformIntegrationActiveStatusRequestHandler : IRequestHandler<SetJotformIntegrationActiveStatusRequest, Guid>
{
    private readonly IRepository<JotformIntegration> _repository;
    private readonly ICurrentUser _currentUser;
    private readonly IUserService _userService;
    private readonly ILogger<SetJotformIntegrationActiveStatusRequestHandler> _logger;

    /// <summary>
    /// Initializes a new instance of the <see cref="SetJotformIntegrationActiveStatusRequestHandler"/> class.
    /// </summary>
    /// <param name="repository">The repository for JotformIntegration entities.</param>
    /// <param name="currentUser">The current user service.</param>
    /// <param name="userService">Used to resolve the operator for non-admin users.</param>
    /// <param name="logger">The logger instance.</param>
    public SetJotformIntegrationActiveStatusRequestHandler(
        IRepository<JotformIntegration> repository,
        ICurrentUser currentUser,
        IUserService userService,
        ILogger<SetJotformIntegrationActiveStatusRequestHandler> logger)
    {
        _repository = repository;
        _currentUser = currentUser;
        _userService = userService;
        _logger = logger;
    }

    /// <summary>
    /// Handles the set Jotform integration active status request.
    /// </summary>
    /// <param name="request">The set Jotform integration active status request.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>The unique identifier of the updated Jotform integration.</returns>
    /// <exception cref="UnauthorizedException">Thrown when the user tries to update integration for a different operator.</exception>
    /// <exception cref="NotFoundException">Thrown when the Jotform integration with the specified ID is not found.</exception>
    public async Task<Guid> Handle(SetJotformIntegrationActiveStatusRequest request, CancellationToken cancellationToken)
    {
        // The request names this field IntegrationId, unlike the Id used by the other requests;
        // lookup is tenant-scoped.
        var getByIdSpec = new GetJotformIntegrationByIdSpecification(request.IntegrationId, _currentUser.GetTenant());
        var integration = await _repository
            .FirstOrDefaultAsync(getByIdSpec, cancellationToken);

        if (integration is null)
        {
            throw new NotFoundException("Jotform integration not found.");
        }

        // Non-admins may toggle only their own operator's integration.
        if (!_currentUser.IsInRole("Admin"))
        {
            var currentUserOperatorId = await JotformIntegrationOperatorAccess.ResolveCurrentUserOperatorIdAsync(
                _currentUser,
                _userService,
                cancellationToken);
            JotformIntegrationOperatorAccess.EnsureNonAdminOwnsIntegration(
                _currentUser,
                currentUserOperatorId,
                integration);
        }

        // Activating here does not apply the one-active-per-operator check that creation enforces.
        if (request.IsActive)
        {
            integration.Activate();
        }
        else
        {
            integration.Deactivate();
        }

        // Setting the same status it already has still writes and logs the update.
        await _repository.UpdateAsync(integration, cancellationToken);

        _logger.LogInformation(
            "Set Jotform integration {IntegrationId} active status to {IsActive}",
            integration.Id,
            request.IsActive);

        return integration.Id;
    }
}

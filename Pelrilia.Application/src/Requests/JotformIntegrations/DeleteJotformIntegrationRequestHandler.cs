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
/// Handler for deleting a Jotform integration.
/// </summary>
public class DeleteJotformIntegrationRequestHandler : IRequestHandler<DeleteJotformIntegrationRequest, Guid>
{
    private readonly IRepository<JotformIntegration> _repository;
    private readonly ICurrentUser _currentUser;
    private readonly IUserService _userService;
    private readonly ILogger<DeleteJotformIntegrationRequestHandler> _logger;

    /// <summary>
    /// Initializes a new instance of the <see cref="DeleteJotformIntegrationRequestHandler"/> class.
    /// </summary>
    /// <param name="repository">The repository for JotformIntegration entities.</param>
    /// <param name="currentUser">The current user service.</param>
    /// <param name="userService">Used to resolve the operator for non-admin users.</param>
    /// <param name="logger">The logger instance.</param>
    public DeleteJotformIntegrationRequestHandler(
        IRepository<JotformIntegration> repository,
        ICurrentUser currentUser,
        IUserService userService,
        ILogger<DeleteJotformIntegrationRequestHandler> logger)
    {
        _repository = repository;
        _currentUser = currentUser;
        _userService = userService;
        _logger = logger;
    }

    /// <summary>
    /// Handles the delete Jotform integration request.
    /// </summary>
    /// <param name="request">The delete Jotform integration request.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>The unique identifier of the deleted Jotform integration.</returns>
    /// <exception cref="UnauthorizedException">Thrown when the user tries to delete integration for a different operator.</exception>
    /// <exception cref="NotFoundException">Thrown when the Jotform integration with the specified ID is not found.</exception>
    public async Task<Guid> Handle(DeleteJotformIntegrationRequest request, CancellationToken cancellationToken)
    {
        // Tenant scoping hides other tenants' integrations, which then read as not found.
        var getByIdSpec = new GetJotformIntegrationByIdSpecification(request.Id, _currentUser.GetTenant());
        var integration = await _repository
            .FirstOrDefaultAsync(getByIdSpec, cancellationToken);

        if (integration is null)
        {
            throw new NotFoundException("Jotform integration not found.");
        }

        // Ownership is checked before deletion, so a non-admin can never remove another operator's
        // integration.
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

        // Deleting does not look at active state, so an active integration is removed directly.
        await _repository.DeleteAsync(integration, cancellationToken);

        _logger.LogInformation("Deleted Jotform integration {IntegrationId}", integration.Id);

        // The ID comes from the loaded entity, which matches the request ID.
        return integration.Id;
    }
}

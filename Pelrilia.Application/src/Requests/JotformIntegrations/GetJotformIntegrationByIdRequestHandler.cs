using Mapster;
using MediatR;
using Microsoft.Extensions.Logging;
using Pelrilia.Application.Common.Exceptions;
using Pelrilia.Application.Common.Interfaces;
using Pelrilia.Application.Common.Persistence;
using Pelrilia.Application.Common.Specification;
using Pelrilia.Application.Dto;
using Pelrilia.Application.Identity.Users;
using Pelrilia.Core.Domain.Schema;

namespace Pelrilia.Application.Requests.JotformIntegrations;

/// <summary>
/// Handler for getting a Jotform integration by its identifier.
/// </summary>
public class GetJotformIntegrationByIdRequestHandler : IRequestHandler<GetJotformIntegrationByIdRequest, JotformIntegrationDto?>
{
    private readonly IRepository<JotformIntegration> _repository;
    private readonly ICurrentUser _currentUser;
    private readonly IUserService _userService;

    /// <summary>
    /// Initializes a new instance of the <see cref="GetJotformIntegrationByIdRequestHandler"/> class.
    /// </summary>
    /// <param name="repository">The repository for JotformIntegration entities.</param>
    /// <param name="currentUser">The current user service.</param>
    /// <param name="userService">Used to resolve the operator for non-admin users.</param>
    public GetJotformIntegrationByIdRequestHandler(
        IRepository<JotformIntegration> repository,
        ICurrentUser currentUser,
        IUserService userService)
    {
        _repository = repository;
        _currentUser = currentUser;
        _userService = userService;
    }

    /// <summary>
    /// Handles the get Jotform integration by identifier request.
    /// </summary>
    /// <param name="request">The get Jotform integration by identifier request.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>The Jotform integration DTO if found, null otherwise.</returns>
    /// <exception cref="NotFoundException">Thrown when the Jotform integration with the specified ID is not found.</exception>
    public async Task<JotformIntegrationDto?> Handle(GetJotformIntegrationByIdRequest request, CancellationToken cancellationToken)
    {
        // Lookup is tenant-scoped, so the nullable return type is never null here; a missing
        // record throws instead.
        var getByIdSpec = new GetJotformIntegrationByIdSpecification(request.Id, _currentUser.GetTenant());
        var integration = await _repository
            .FirstOrDefaultAsync(getByIdSpec, cancellationToken);

        if (integration is null)
        {
            throw new NotFoundException("Jotform integration not found.");
        }

        // Non-admins may view only integrations belonging to their own operator.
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

        var dto = integration.Adapt<JotformIntegrationDto>();
        // The operator name is copied by hand because it comes from the loaded navigation, not the
        // flat mapping.
        if (integration.Operator is not null)
        {
            dto.OperatorName = integration.Operator.Name;
        }

        return dto;
    }
}

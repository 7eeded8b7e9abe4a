using Mapster;
using MediatR;
using Microsoft.Extensions.Logging;
using Pelrilia.Application.Common.Exceptions;
using Pelrilia.Application.Common.Interfaces;
using Pelrilia.Application.Common.Models;
using Pelrilia.Application.Common.Persistence;
using Pelrilia.Application.Common.Specification;
using Pelrilia.Application.Dto;
using Pelrilia.Application.Identity.Users;
using Pelrilia.Core.Domain.Schema;

namespace Pelrilia.Application.Requests.JotformIntegrations;

/// <summary>
/// Handler for getting a paginated list of Jotform integrations.
/// </summary>
public class GetJotformIntegrationsRequestHandler : IRequestHandler<GetJotformIntegrationsRequest, PaginationResponse<JotformIntegrationDto>>
{
    private readonly IRepository<JotformIntegration> _repository;
    private readonly ICurrentUser _currentUser;
    private readonly IUserService _userService;

    /// <summary>
    /// Initializes a new instance of the <see cref="GetJotformIntegrationsRequestHandler"/> class.
    /// </summary>
    /// <param name="repository">The repository for JotformIntegration entities.</param>
    /// <param name="currentUser">The current user service.</param>
    /// <param name="userService">Used to resolve the operator for non-admin users.</param>
    public GetJotformIntegrationsRequestHandler(
        IRepository<JotformIntegration> repository,
        ICurrentUser currentUser,
        IUserService userService)
    {
        _repository = repository;
        _currentUser = currentUser;
        _userService = userService;
    }

    /// <summary>
    /// Handles the get Jotform integrations paginated request.
    /// </summary>
    /// <param name="request">The get Jotform integrations request.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>A paginated response containing Jotform integration DTOs.</returns>
    /// <exception cref="UnauthorizedException">Thrown when a non-admin tries to access integrations of other operators.</exception>
    public async Task<PaginationResponse<JotformIntegrationDto>> Handle(GetJotformIntegrationsRequest request, CancellationToken cancellationToken)
    {
        // The operator filter is settled first, so a non-admin asking for another operator fails
        // before any query runs.
        var operatorId = await ResolveOperatorFilterAsync(request, cancellationToken);
        var spec = new GetJotformIntegrationsSpecification(
            request.PageNumber,
            request.PageSize,
            request.SearchString,
            operatorId,
            request.IsActive,
            _currentUser.GetTenant());

        var integrations = await _repository
            .ListAsync(spec, cancellationToken);

        // The same specification is used for both the page and the count, so the total reflects
        // the same filters as the page.
        var totalItems = await _repository
            .CountAsync(spec, cancellationToken);

        var dtos = integrations.Adapt<List<JotformIntegrationDto>>();

        // Fill operator names
        foreach (var dto in dtos)
        {
            // The operator name is filled in only where the loaded entity carries its Operator;
            // otherwise the DTO keeps whatever the mapping gave it.
            if (dto.OperatorId != Guid.Empty)
            {
                var integration = integrations.FirstOrDefault(i => i.Id == dto.Id);
                if (integration?.Operator is not null)
                {
                    dto.OperatorName = integration.Operator.Name;
                }
            }
        }

        return new PaginationResponse<JotformIntegrationDto>(dtos, totalItems, request.PageNumber, request.PageSize);
    }

    private async Task<Guid?> ResolveOperatorFilterAsync(GetJotformIntegrationsRequest request, CancellationToken cancellationToken)
    {
        // For an admin, an explicit non-empty operator wins, then the operator claim; only with
        // neither does the request value, null or empty, pass through unfiltered.
        if (_currentUser.IsInRole("Admin"))
        {
            if (request.OperatorId.HasValue && request.OperatorId.Value != Guid.Empty)
            {
                return request.OperatorId.Value;
            }

            var claimOperatorId = _currentUser.GetOperatorId();
            if (!string.IsNullOrEmpty(claimOperatorId) &&
                Guid.TryParse(claimOperatorId, out var parsedOperatorId))
            {
                return parsedOperatorId;
            }

            return request.OperatorId;
        }

        var currentUserOperatorId = await JotformIntegrationOperatorAccess.ResolveCurrentUserOperatorIdAsync(
            _currentUser,
            _userService,
            cancellationToken);

        // A non-admin's filter is always forced to their own operator; sending no operator or an
        // empty one is allowed and resolves the same way.
        if (request.OperatorId.HasValue &&
            request.OperatorId.Value != Guid.Empty &&
            request.OperatorId.Value != currentUserOperatorId)
        {
            throw new UnauthorizedException("You can only list Jotform integrations for your own operator.");
        }

        return currentUserOperatorId;
    }
}

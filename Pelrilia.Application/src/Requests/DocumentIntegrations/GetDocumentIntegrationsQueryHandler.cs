/*
 * Lists document integrations page by page. Admin callers query with the request as given, with or
 * without an OperatorId filter. Non-Admin callers have their operator resolved first; an
 * OperatorId naming another operator is rejected, and the filter is then forced to their own
 * operator.
 */
using Pelrilia.Application.Common.Models;
using Pelrilia.Application.Common.Persistence;
using Pelrilia.Application.Common.Exceptions;
using Pelrilia.Application.Common.Interfaces;
using Pelrilia.Application.Identity.Users;
using Pelrilia.Application.Dto;

namespace Pelrilia.Application.Requests.DocumentIntegrations;

public class GetDocumentIntegrationsQueryHandler : IRequestHandler<GetDocumentIntegrationsQuery, PaginationResponse<DocumentIntegrationDto>>
{
    private readonly IReadRepository<DocumentIntegration> _repository;
    private readonly ICurrentUser _currentUser;
    private readonly IUserService _userService;

    public GetDocumentIntegrationsQueryHandler(
        IReadRepository<DocumentIntegration> repository,
        ICurrentUser currentUser,
        IUserService userService)
    {
        _repository = repository;
        _currentUser = currentUser;
        _userService = userService;
    }

    public async Task<PaginationResponse<DocumentIntegrationDto>> Handle(GetDocumentIntegrationsQuery request, CancellationToken cancellationToken)
    {
        var effectiveRequest = request;
        if (!_currentUser.IsInRole("Admin"))
        {
            var resolvedOperatorId = await DocumentIntegrationOperatorAccess.ResolveCurrentUserOperatorIdAsync(
                _currentUser,
                _userService,
                cancellationToken);

            // Example: a non-Admin user whose operator is A and who sends OperatorId A, or none,
            // goes on; sending OperatorId B throws UnauthorizedException.
            if (request.OperatorId.HasValue && request.OperatorId.Value != resolvedOperatorId)
            {
                throw new UnauthorizedException("You can only list document integrations for your own operator.");
            }

            // The with expression makes a copy with OperatorId set, so a request with no filter
            // becomes one limited to operator A, while the incoming request keeps its original
            // value.
            effectiveRequest = request with { OperatorId = resolvedOperatorId };
        }

        var currentTenant = _currentUser.GetTenant();
        var spec = new GetDocumentIntegrationsSpecification(effectiveRequest, currentTenant);
        var integrations = await _repository.ListAsync(spec, cancellationToken);
        var count = await _repository.CountAsync(spec, cancellationToken);
        // Paging values come from the original request; the copy changed only OperatorId, so they
        // match what the specification received.
        return new PaginationResponse<DocumentIntegrationDto>(
            integrations.Adapt<List<DocumentIntegrationDto>>(),
            count,
            request.PageNumber,
            request.PageSize);
    }
}

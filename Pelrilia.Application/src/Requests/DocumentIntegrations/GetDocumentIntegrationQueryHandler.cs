/*
 * Loads one document integration by ID for the caller's tenant and returns it as a DTO. A missing
 * integration yields NotFoundException before any operator check; non-Admin callers must then have
 * a resolvable operator ID equal to the integration's OperatorId, otherwise
 * DocumentIntegrationOperatorAccess throws UnauthorizedException.
 */
using Pelrilia.Application.Common.Exceptions;
using Pelrilia.Application.Common.Interfaces;
using Pelrilia.Application.Common.Persistence;
using Pelrilia.Application.Dto;
using Pelrilia.Application.Identity.Users;

namespace Pelrilia.Application.Requests.DocumentIntegrations;

public class GetDocumentIntegrationQueryHandler : IRequestHandler<GetDocumentIntegrationQuery, DocumentIntegrationDto>
{
    private readonly IReadRepository<DocumentIntegration> _repository;
    private readonly ICurrentUser _currentUser;
    private readonly IUserService _userService;

    public GetDocumentIntegrationQueryHandler(
        IReadRepository<DocumentIntegration> repository,
        ICurrentUser currentUser,
        IUserService userService)
    {
        _repository = repository;
        _currentUser = currentUser;
        _userService = userService;
    }

    public async Task<DocumentIntegrationDto> Handle(GetDocumentIntegrationQuery request, CancellationToken cancellationToken)
    {
        var currentTenant = _currentUser.GetTenant();
        var spec = new GetDocumentIntegrationByIdSpecification(request.Id, currentTenant);
        var integration = await _repository.FirstOrDefaultAsync(spec, cancellationToken);

        if (integration == null)
        {
            throw new NotFoundException("Integration not found.");
        }

        // Admins skip operator resolution, and with it the possible user-profile lookup;
        // EnsureNonAdminOwnsIntegration checks the role again itself, so this outer check only
        // saves that work.
        if (!_currentUser.IsInRole("Admin"))
        {
            var resolvedOperatorId = await DocumentIntegrationOperatorAccess.ResolveCurrentUserOperatorIdAsync(
                _currentUser,
                _userService,
                cancellationToken);

            DocumentIntegrationOperatorAccess.EnsureNonAdminOwnsIntegration(_currentUser, resolvedOperatorId, integration);
        }

        // Mapping runs only after the ownership check has passed, so a caller from another
        // operator never receives a DTO.
        return integration.Adapt<DocumentIntegrationDto>();
    }
}

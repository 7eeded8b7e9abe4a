/*
 * Returns one page of sync log entries for a document integration. The integration is first
 * fetched by request.IntegrationId for the caller's tenant as a gate: it must exist, else
 * NotFoundException, and for non-Admin users it must belong to the operator taken from their
 * claims or user profile, else UnauthorizedException. Only then is the sync log specification
 * built from the whole request and run twice, once for the rows and once for the total.
 */
using Pelrilia.Application.Common.Models;
using Pelrilia.Application.Common.Persistence;
using Pelrilia.Application.Common.Exceptions;
using Pelrilia.Application.Common.Interfaces;
using Pelrilia.Application.Identity.Users;
using Pelrilia.Application.Dto;

namespace Pelrilia.Application.Requests.DocumentIntegrations;

public class GetDocumentIntegrationSyncLogsQueryHandler : IRequestHandler<GetDocumentIntegrationSyncLogsQuery, PaginationResponse<DocumentSyncLogDto>>
{
    private readonly IReadRepository<DocumentSyncLog> _repository;
    private readonly IReadRepository<DocumentIntegration> _integrationRepository;
    private readonly ICurrentUser _currentUser;
    private readonly IUserService _userService;

    public GetDocumentIntegrationSyncLogsQueryHandler(
        IReadRepository<DocumentSyncLog> repository,
        IReadRepository<DocumentIntegration> integrationRepository,
        ICurrentUser currentUser,
        IUserService userService)
    {
        _repository = repository;
        _integrationRepository = integrationRepository;
        _currentUser = currentUser;
        _userService = userService;
    }

    public async Task<PaginationResponse<DocumentSyncLogDto>> Handle(GetDocumentIntegrationSyncLogsQuery request, CancellationToken cancellationToken)
    {
        var currentTenant = _currentUser.GetTenant();
        var integrationSpec = new GetDocumentIntegrationByIdSpecification(request.IntegrationId, currentTenant);
        // The loaded integration is used only for the existence and ownership checks; the log
        // query below is built from the request, not from this entity.
        var integration = await _integrationRepository.FirstOrDefaultAsync(integrationSpec, cancellationToken);

        if (integration == null)
        {
            throw new NotFoundException("Integration not found.");
        }

        if (!_currentUser.IsInRole("Admin"))
        {
            var resolvedOperatorId = await DocumentIntegrationOperatorAccess.ResolveCurrentUserOperatorIdAsync(
                _currentUser,
                _userService,
                cancellationToken);

            DocumentIntegrationOperatorAccess.EnsureNonAdminOwnsIntegration(_currentUser, resolvedOperatorId, integration);
        }

        var spec = new GetDocumentSyncLogsSpecification(request, currentTenant);
        var logs = await _repository.ListAsync(spec, cancellationToken);
        // The count runs as a second query with the same specification as the list, while
        // PageNumber and PageSize are copied from the request into the response.
        var count = await _repository.CountAsync(spec, cancellationToken);
        return new PaginationResponse<DocumentSyncLogDto>(
            logs.Adapt<List<DocumentSyncLogDto>>(),
            count,
            request.PageNumber,
            request.PageSize);
    }
}

/*
 * Returns one page of sync logs for a single document integration. Access is settled before any
 * log is read. The integration is fetched by id with the caller's tenant, a missing one raises
 * not-found, and non-admin callers go through the operator ownership check. The status, date
 * range, paging values and tenant then build one specification. That specification is used for the
 * page and for the total, and the log entities are mapped to DTOs.
 */
using Pelrilia.Application.Common.Interfaces;
using Pelrilia.Application.Common.Models;
using Pelrilia.Application.Common.Persistence;
using Pelrilia.Application.Identity.Users;
using Pelrilia.Application.Dto;
using Pelrilia.Core.Domain.Schema;

namespace Pelrilia.Application.Requests.DocumentIntegrations;

public class GetDocumentIntegrationSyncLogsRequestHandler : IRequestHandler<GetDocumentIntegrationSyncLogsRequest, PaginationResponse<DocumentSyncLogDto>>
{
    private readonly IReadRepository<DocumentSyncLog> _repository;
    private readonly IReadRepository<DocumentIntegration> _integrationRepository;
    private readonly ICurrentUser _currentUser;
    private readonly IUserService _userService;

    public GetDocumentIntegrationSyncLogsRequestHandler(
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

    public async Task<PaginationResponse<DocumentSyncLogDto>> Handle(GetDocumentIntegrationSyncLogsRequest request, CancellationToken cancellationToken)
    {
        // Authorize access to integration
        var integration = await _integrationRepository.FirstOrDefaultAsync(new GetDocumentIntegrationByIdSpecification(request.IntegrationId, _currentUser.GetTenant()), cancellationToken);
        if (integration == null)
            throw new NotFoundException("Integration not found.");

        // Admins skip the operator lookup; for everyone else the check runs against the
        // integration loaded above, not against the logs.
        if (!_currentUser.IsInRole("Admin"))
        {
            var operatorId = await DocumentIntegrationOperatorAccess.ResolveCurrentUserOperatorIdAsync(
                _currentUser,
                _userService,
                cancellationToken);
            DocumentIntegrationOperatorAccess.EnsureNonAdminOwnsIntegration(_currentUser, operatorId, integration);
        }

        // Get paginated data using specification
        var spec = new GetDocumentIntegrationSyncLogsSpecification(
            request.IntegrationId,
            request.PageNumber,
            request.PageSize,
            request.Status,
            request.StartDate,
            request.EndDate,
            _currentUser.GetTenant());

        // List and count share one spec, so the total reflects the same status and date filters as
        // the page. Both are returned with the requested page number and size.
        var logs = await _repository.ListAsync(spec, cancellationToken);
        var totalCount = await _repository.CountAsync(spec, cancellationToken);

        return new PaginationResponse<DocumentSyncLogDto>(
            logs.Adapt<List<DocumentSyncLogDto>>(),
            totalCount,
            request.PageNumber,
            request.PageSize);
    }
}

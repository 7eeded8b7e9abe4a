/*
 * Returns one page of the folders that belong to a single document integration. The integration is
 * first looked up by id with the caller's tenant, and a missing one ends the request with a
 * not-found error. Non-admin callers must also pass the operator ownership check. The paging
 * values, search string, active flag and tenant then go into one specification, which is used both
 * to list the folders and to count them. The listed entities are mapped to DTOs for the pagination
 * response.
 */
using Pelrilia.Application.Common.Interfaces;
using Pelrilia.Application.Common.Models;
using Pelrilia.Application.Common.Persistence;
using Pelrilia.Application.Identity.Users;
using Pelrilia.Application.Dto;
using Pelrilia.Core.Domain.Schema;

namespace Pelrilia.Application.Requests.DocumentIntegrations;

public class GetDocumentIntegrationFoldersRequestHandler : IRequestHandler<GetDocumentIntegrationFoldersRequest, PaginationResponse<DocumentIntegrationFolderDto>>
{
    private readonly IReadRepository<DocumentIntegrationFolder> _repository;
    private readonly IReadRepository<DocumentIntegration> _integrationRepository;
    private readonly ICurrentUser _currentUser;
    private readonly IUserService _userService;

    public GetDocumentIntegrationFoldersRequestHandler(
        IReadRepository<DocumentIntegrationFolder> repository,
        IReadRepository<DocumentIntegration> integrationRepository,
        ICurrentUser currentUser,
        IUserService userService)
    {
        _repository = repository;
        _integrationRepository = integrationRepository;
        _currentUser = currentUser;
        _userService = userService;
    }

    public async Task<PaginationResponse<DocumentIntegrationFolderDto>> Handle(GetDocumentIntegrationFoldersRequest request, CancellationToken cancellationToken)
    {
        // Authorize access to integration
        var integration = await _integrationRepository.FirstOrDefaultAsync(new GetDocumentIntegrationByIdSpecification(request.IntegrationId, _currentUser.GetTenant()), cancellationToken);
        // Throwing here means the folder query never runs for an integration this lookup cannot
        // find.
        if (integration == null)
            throw new NotFoundException("Integration not found.");

        // Only non-admin users resolve their operator id; admins can read the folders of any
        // integration the lookup above returns.
        if (!_currentUser.IsInRole("Admin"))
        {
            var operatorId = await DocumentIntegrationOperatorAccess.ResolveCurrentUserOperatorIdAsync(
                _currentUser,
                _userService,
                cancellationToken);
            DocumentIntegrationOperatorAccess.EnsureNonAdminOwnsIntegration(_currentUser, operatorId, integration);
        }

        // Get paginated data using specification
        var spec = new GetDocumentIntegrationFoldersSpecification(
            request.IntegrationId,
            request.PageNumber,
            request.PageSize,
            request.SearchString,
            request.IsActive,
            _currentUser.GetTenant());

        // The same spec instance feeds both ListAsync and CountAsync, so the total is built from
        // the same filters as the page.
        var folders = await _repository.ListAsync(spec, cancellationToken);
        var totalCount = await _repository.CountAsync(spec, cancellationToken);

        return new PaginationResponse<DocumentIntegrationFolderDto>(
            folders.Adapt<List<DocumentIntegrationFolderDto>>(),
            totalCount,
            request.PageNumber,
            request.PageSize);
    }
}

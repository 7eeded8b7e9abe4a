/*
 * Answers a paged query for the folders of one document integration. The integration is first
 * looked up by the request's id within the current user's tenant, and a missing one ends the query
 * with NotFoundException. For callers not in the Admin role, their operator id is resolved and
 * passed with the integration to an ownership check before any folder is read. Only after these
 * steps does it list and count folders with one specification and map them to
 * DocumentIntegrationFolderDto.
 */
using Pelrilia.Application.Common.Exceptions;
using Pelrilia.Application.Common.Interfaces;
using Pelrilia.Application.Common.Localization;
using Pelrilia.Application.Common.Models;
using Pelrilia.Application.Common.Persistence;
using Pelrilia.Application.Dto;
using Pelrilia.Application.Identity.Users;
using Mapster;
using MediatR;

namespace Pelrilia.Application.Requests.DocumentIntegrations;

public class GetDocumentIntegrationFoldersQueryHandler : IRequestHandler<GetDocumentIntegrationFoldersQuery, PaginationResponse<DocumentIntegrationFolderDto>>
{
    private readonly IReadRepository<Pelrilia.Core.Domain.Schema.DocumentIntegrationFolder> _repository;
    private readonly IReadRepository<Pelrilia.Core.Domain.Schema.DocumentIntegration> _integrationRepository;
    private readonly ICurrentUser _currentUser;
    private readonly IUserService _userService;

    public GetDocumentIntegrationFoldersQueryHandler(IReadRepository<Pelrilia.Core.Domain.Schema.DocumentIntegrationFolder> repository, IReadRepository<Pelrilia.Core.Domain.Schema.DocumentIntegration> integrationRepository, ICurrentUser currentUser, IUserService userService)
    {
        _repository = repository;
        _integrationRepository = integrationRepository;
        _currentUser = currentUser;
        _userService = userService;
    }

    public async Task<PaginationResponse<DocumentIntegrationFolderDto>> Handle(GetDocumentIntegrationFoldersQuery request, CancellationToken cancellationToken)
    {
        // The null-forgiving operator on GetTenant only silences the compiler's nullable warning;
        // it does not check the value at run time.
        var integrationSpec = new GetDocumentIntegrationByIdSpecification(request.IntegrationId, _currentUser.GetTenant()!);
        var integration = await _integrationRepository.FirstOrDefaultAsync(integrationSpec, cancellationToken);
        if (integration is null)
        {
            throw new NotFoundException("Integration not found.");
        }

        // Admins skip both the operator lookup and the ownership check; every other role goes
        // through both, in that order.
        if (!_currentUser.IsInRole("Admin"))
        {
            var currentOperatorId = await DocumentIntegrationOperatorAccess.ResolveCurrentUserOperatorIdAsync(
                _currentUser,
                _userService,
                cancellationToken);
            DocumentIntegrationOperatorAccess.EnsureNonAdminOwnsIntegration(_currentUser, currentOperatorId, integration);
        }

        var spec = new GetDocumentIntegrationFoldersSpecification(request, _currentUser.GetTenant()!);
        var folders = await _repository.ListAsync(spec, cancellationToken);
        // ListAsync and CountAsync take the same spec, so the total comes from the same filter as
        // the listed folders.
        var count = await _repository.CountAsync(spec, cancellationToken);

        // Page number and size are copied from the request, not derived from the result.
        return new PaginationResponse<DocumentIntegrationFolderDto>(folders.Adapt<List<DocumentIntegrationFolderDto>>(), count, request.PageNumber, request.PageSize);
    }
}

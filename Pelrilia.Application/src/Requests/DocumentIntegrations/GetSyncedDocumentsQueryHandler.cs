/*
 * Answers a paged query for documents synced through one document integration, with two layers of
 * access control. As with folders, the integration must exist in the current tenant, and users
 * outside the Admin role must pass the operator ownership check. A second, per-document filter
 * comes from the document access service. Users with unrestricted access pass no id set, while
 * others pass the set of document ids they may see. That set goes into the one specification used
 * for both listing and counting, and the results are mapped to SyncedDocumentDto.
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

public class GetSyncedDocumentsQueryHandler : IRequestHandler<GetSyncedDocumentsQuery, PaginationResponse<SyncedDocumentDto>>
{
    private readonly IReadRepository<Pelrilia.Core.Domain.Schema.SyncedDocument> _repository;
    private readonly IReadRepository<Pelrilia.Core.Domain.Schema.DocumentIntegration> _integrationRepository;
    private readonly ICurrentUser _currentUser;
    private readonly IUserService _userService;
    private readonly IUserDocumentAccessService _documentAccessService;

    public GetSyncedDocumentsQueryHandler(IReadRepository<Pelrilia.Core.Domain.Schema.SyncedDocument> repository, IReadRepository<Pelrilia.Core.Domain.Schema.DocumentIntegration> integrationRepository, ICurrentUser currentUser, IUserService userService, IUserDocumentAccessService documentAccessService)
    {
        _repository = repository;
        _integrationRepository = integrationRepository;
        _currentUser = currentUser;
        _userService = userService;
        _documentAccessService = documentAccessService;
    }

    public async Task<PaginationResponse<SyncedDocumentDto>> Handle(GetSyncedDocumentsQuery request, CancellationToken cancellationToken)
    {
        var integrationSpec = new GetDocumentIntegrationByIdSpecification(request.IntegrationId, _currentUser.GetTenant()!);
        var integration = await _integrationRepository.FirstOrDefaultAsync(integrationSpec, cancellationToken);
        if (integration is null)
        {
            throw new NotFoundException("Integration not found.");
        }

        // This role check covers only the integration. The per-document filter below does not look
        // at roles, so Admins without unrestricted document access are still limited to their
        // allowed ids.
        if (!_currentUser.IsInRole("Admin"))
        {
            var currentOperatorId = await DocumentIntegrationOperatorAccess.ResolveCurrentUserOperatorIdAsync(
                _currentUser,
                _userService,
                cancellationToken);
            DocumentIntegrationOperatorAccess.EnsureNonAdminOwnsIntegration(_currentUser, currentOperatorId, integration);
        }

        // Null means no id restriction, and it stays null only when the service reports
        // unrestricted access. For example, a user without unrestricted access whose allowed set
        // is empty passes an empty set, not null, to the specification.
        HashSet<DefaultIdType>? allowedIds = null;
        if (!await _documentAccessService.HasUnrestrictedDocumentAccessAsync(cancellationToken).ConfigureAwait(false))
        {
            allowedIds = await _documentAccessService.GetAllowedDocumentIdsAsync(cancellationToken)
                .ConfigureAwait(false);
        }

        var spec = new GetSyncedDocumentsSpecification(request, _currentUser.GetTenant()!, allowedIds);
        var documents = await _repository.ListAsync(spec, cancellationToken);
        // Counting with the same spec, allowedIds included, makes the total count only documents
        // that pass the same access filter as the listed page.
        var count = await _repository.CountAsync(spec, cancellationToken);

        return new PaginationResponse<SyncedDocumentDto>(documents.Adapt<List<SyncedDocumentDto>>(), count, request.PageNumber, request.PageSize);
    }
}

/*
 * Returns one page of synced documents for an integration. The integration must exist in the
 * current tenant and, for non-admin users, belong to their operator. Users without unrestricted
 * document access get their allowed document IDs passed into the specification, which narrows the
 * results. One specification drives both the list and the count. The entities are mapped to DTOs
 * with Mapster.
 */
using Mapster;
using MediatR;
using Pelrilia.Application.Common.Exceptions;
using Pelrilia.Application.Common.Interfaces;
using Pelrilia.Application.Common.Models;
using Pelrilia.Application.Common.Persistence;
using Pelrilia.Application.Dto;
using Pelrilia.Application.Identity.Users;
using Pelrilia.Core.Domain.Schema;

namespace Pelrilia.Application.Requests.DocumentIntegrations;

/// <summary>
/// Get synced documents with pagination and filtering.
/// </summary>
public class GetSyncedDocumentsRequestHandler(
    IReadRepository<SyncedDocument> repository,
    IReadRepository<DocumentIntegration> integrationRepository,
    ICurrentUser currentUser,
    IUserService userService,
    IUserDocumentAccessService documentAccessService)
    : IRequestHandler<GetSyncedDocumentsRequest, PaginationResponse<SyncedDocumentDto>>
{
    public async Task<PaginationResponse<SyncedDocumentDto>> Handle(
        GetSyncedDocumentsRequest request,
        CancellationToken cancellationToken)
    {
        // First verify integration exists and belongs to tenant
        var integrationSpec = new GetDocumentIntegrationByIdSpecification(
            request.IntegrationId,
            currentUser.GetTenant());

        // The lookup is scoped by tenant, so an integration in another tenant reports "not found"
        // rather than an access error.
        var integration = await integrationRepository.FirstOrDefaultAsync(integrationSpec, cancellationToken);
        if (integration is null)
        {
            throw new NotFoundException("Integration not found.");
        }

        // Non-admin users can only view documents from integrations belonging to their own operator
        if (!currentUser.IsInRole("Admin"))
        {
            var operatorId = await DocumentIntegrationOperatorAccess.ResolveCurrentUserOperatorIdAsync(currentUser, userService, cancellationToken);
            // Throws when the integration's operator differs from the resolved operator of the
            // current user.
            DocumentIntegrationOperatorAccess.EnsureNonAdminOwnsIntegration(currentUser, operatorId, integration);
        }

        // When this stays null, no document-ID restriction is handed to the specification.
        HashSet<Guid>? allowedIds = null;
        if (!await documentAccessService.HasUnrestrictedDocumentAccessAsync(cancellationToken).ConfigureAwait(false))
        {
            allowedIds = await documentAccessService.GetAllowedDocumentIdsAsync(cancellationToken).ConfigureAwait(false);
        }

        var spec = new GetSyncedDocumentsSpecification(
            request.IntegrationId,
            request.PageNumber,
            request.PageSize,
            request.SearchString,
            request.FolderId,
            request.PublicationCategoryId,
            request.SyncedAfter,
            currentUser.GetTenant(),
            allowedIds);

        var documents = await repository.ListAsync(spec, cancellationToken);
        // Counting with the same specification keeps the total consistent with the search, folder,
        // category, date and access filters.
        var totalCount = await repository.CountAsync(spec, cancellationToken);

        var dtos = documents.Adapt<List<SyncedDocumentDto>>();
        // The page number and size are echoed from the request unchanged.
        return new PaginationResponse<SyncedDocumentDto>(dtos, totalCount, request.PageNumber, request.PageSize);
    }
}

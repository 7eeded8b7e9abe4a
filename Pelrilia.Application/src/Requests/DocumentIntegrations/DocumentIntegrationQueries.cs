/*
 * Defines three MediatR request records; each carries its filter or paging values and fixes,
 * through IRequest<T>, the response type its handler returns.
 */
using MediatR;
using Pelrilia.Application.Common.Models;
using Pelrilia.Application.Dto;

namespace Pelrilia.Application.Requests.DocumentIntegrations;

public record GetDocumentIntegrationFoldersQuery(
    Guid IntegrationId, int PageNumber, int PageSize, string SearchString, bool? IsActive)
    : IRequest<PaginationResponse<DocumentIntegrationFolderDto>>;

public record GetSyncedDocumentsQuery(
    Guid IntegrationId, int PageNumber, int PageSize,
    string SearchString, Guid? FolderId, Guid? PublicationCategoryId, DateTime? SyncedAfter)
    : IRequest<PaginationResponse<SyncedDocumentDto>>;

/// <summary>
/// OperatorId defaults to null, so the query can be built with no arguments.
/// </summary>
public record GetDocumentIntegrationHealthQuery(Guid? OperatorId = null)
    : IRequest<DocumentIntegrationHealthDto>;

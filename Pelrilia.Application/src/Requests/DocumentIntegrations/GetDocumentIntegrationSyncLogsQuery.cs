/*
 * MediatR request for one integration's sync logs, answered as a paginated response of log DTOs.
 */
using MediatR;
using Pelrilia.Application.Common.Models;
using Pelrilia.Application.Dto;

namespace Pelrilia.Application.Requests.DocumentIntegrations;

/// <summary>
/// Status, StartDate and EndDate are nullable, so callers may leave any of them unset.
/// </summary>
public record GetDocumentIntegrationSyncLogsQuery(
    Guid IntegrationId,
    int PageNumber,
    int PageSize,
    string? Status,
    DateTime? StartDate,
    DateTime? EndDate) : IRequest<PaginationResponse<DocumentSyncLogDto>>;

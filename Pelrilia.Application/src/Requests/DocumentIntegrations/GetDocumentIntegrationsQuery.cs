/*
 * MediatR request for a paginated list of document integrations, with optional filter values.
 */
using MediatR;
using Pelrilia.Application.Common.Models;
using Pelrilia.Application.Dto;

namespace Pelrilia.Application.Requests.DocumentIntegrations;

/// <summary>
/// SearchString, OperatorId and IsActive are nullable, so each filter value can be left unset.
/// </summary>
public record GetDocumentIntegrationsQuery(
    int PageNumber,
    int PageSize,
    string? SearchString,
    Guid? OperatorId,
    bool? IsActive) : IRequest<PaginationResponse<DocumentIntegrationDto>>;

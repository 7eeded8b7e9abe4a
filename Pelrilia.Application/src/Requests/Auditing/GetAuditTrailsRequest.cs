/*
 * Binds the audit trail filter to a request type by plain inheritance, adding no fields, and the
 * handler hands it straight to IAuditTrailService, which returns one page of AuditTrailDto rows.
 */
using MediatR;
using Pelrilia.Application.Auditing;
using Pelrilia.Application.Common.Interfaces;
using Pelrilia.Application.Common.Models;

namespace Pelrilia.Application.Requests.Auditing;

/// <summary>
/// The list filter, bound from the query string.
/// </summary>
public class GetAuditTrailsRequest : AuditTrailFilterRequest;

public class GetAuditTrailsRequestHandler(IAuditTrailService auditTrailService)
    : IRequestHandler<GetAuditTrailsRequest, PaginationResponse<AuditTrailDto>>
{
    public Task<PaginationResponse<AuditTrailDto>> Handle(GetAuditTrailsRequest request, CancellationToken cancellationToken) =>
        auditTrailService.GetAuditTrailsAsync(request, cancellationToken);
}

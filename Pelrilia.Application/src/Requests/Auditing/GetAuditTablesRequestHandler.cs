/*
 * MediatR handler that answers a GetAuditTablesRequest by asking the audit trail service for its
 * list of strings and returning that list unchanged.
 */
using MediatR;
using Pelrilia.Application.Common.Interfaces;

namespace Pelrilia.Application.Requests.Auditing;

public class GetAuditTablesRequestHandler : IRequestHandler<GetAuditTablesRequest, List<string>>
{
    private readonly IAuditTrailService _auditTrailService;

    public GetAuditTablesRequestHandler(IAuditTrailService auditTrailService)
    {
        _auditTrailService = auditTrailService;
    }

    public async Task<List<string>> Handle(GetAuditTablesRequest request, CancellationToken cancellationToken)
    {
        // Nothing on the request is read; only the cancellation token is passed on.
        return await _auditTrailService.GetAuditTablesAsync(cancellationToken);
    }
}

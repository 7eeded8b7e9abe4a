/*
 * MediatR handler that answers a GetAuditTrailDetailsRequest by passing its Id to the audit trail
 * service and returning the AuditTrailDto that comes back.
 */
using MediatR;
using Pelrilia.Application.Auditing;
using Pelrilia.Application.Common.Interfaces;

namespace Pelrilia.Application.Requests.Auditing;

public class GetAuditTrailDetailsRequestHandler : IRequestHandler<GetAuditTrailDetailsRequest, AuditTrailDto>
{
    private readonly IAuditTrailService _auditTrailService;
    public GetAuditTrailDetailsRequestHandler(IAuditTrailService auditTrailService)
    {
        _auditTrailService = auditTrailService;
    }
    public async Task<AuditTrailDto> Handle(GetAuditTrailDetailsRequest request, CancellationToken cancellationToken)
    {
        // There is no null or not-found check here, so whatever the service returns or throws
        // reaches the caller.
        return await _auditTrailService.GetAuditTrailDetailsAsync(request.Id, cancellationToken);
    }
}

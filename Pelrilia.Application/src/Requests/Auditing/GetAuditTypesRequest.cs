/*
 * A request with no parameters whose handler returns the list of strings from
 * IAuditTrailService.GetAuditTypesAsync unchanged.
 */
using MediatR;
using Pelrilia.Application.Common.Interfaces;

namespace Pelrilia.Application.Requests.Auditing;

public record GetAuditTypesRequest : IRequest<List<string>>;

public class GetAuditTypesRequestHandler(IAuditTrailService auditTrailService) : IRequestHandler<GetAuditTypesRequest, List<string>>
{
    public Task<List<string>> Handle(GetAuditTypesRequest request, CancellationToken cancellationToken) =>
        auditTrailService.GetAuditTypesAsync(cancellationToken);
}

/*
 * A MediatR request that carries a single Guid and expects one AuditTrailDto back from its
 * handler.
 */
using Pelrilia.Application.Auditing;
using MediatR;

namespace Pelrilia.Application.Requests.Auditing;

public record GetAuditTrailDetailsRequest(Guid Id) : IRequest<AuditTrailDto>;

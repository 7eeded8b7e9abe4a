/*
 * A parameterless MediatR request whose handler answers with a list of strings; it carries no
 * filter or paging input.
 */
using Pelrilia.Domain.Entities.Auditing;
using MediatR;

namespace Pelrilia.Application.Requests.Auditing;

public record GetAuditTablesRequest : IRequest<List<string>>;

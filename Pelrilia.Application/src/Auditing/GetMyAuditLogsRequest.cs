/*
 * Returns the audit records of the signed-in user. The handler reads the user ID from ICurrentUser
 * and passes it to IAuditService.GetUserTrailsAsync, returning that task directly.
 */
using Pelrilia.Application.Common.Interfaces;
using MediatR;

namespace Pelrilia.Application.Auditing;
/// <summary>
/// The request carries no data, because the user always comes from the current context.
/// </summary>
public class GetMyAuditLogsRequest : IRequest<List<AuditDto>>;
public class GetMyAuditLogsRequestHandler(
    ICurrentUser currentUser,
    IAuditService auditService) : IRequestHandler<GetMyAuditLogsRequest, List<AuditDto>>
{
    private readonly ICurrentUser _currentUser = currentUser;
    private readonly IAuditService _auditService = auditService;

    public Task<List<AuditDto>> Handle(GetMyAuditLogsRequest request, CancellationToken cancellationToken)
    {
        return _auditService.GetUserTrailsAsync(_currentUser.GetUserId());
    }
}

/*
 * Deletes a document integration only after three checks pass, in order. The integration must be
 * found by id together with the caller's tenant. A non-admin caller must resolve to an operator
 * that passes the ownership check. No active sync log may exist for it. Only then is its recurring
 * sync job unscheduled and the entity removed, and the handler returns the integration's id.
 */
using Pelrilia.Application.Common.Interfaces;
using Pelrilia.Application.Common.Persistence;
using Pelrilia.Application.Identity.Users;
using Pelrilia.Core.Domain.Schema;
using Pelrilia.Application.Requests;

namespace Pelrilia.Application.Requests.DocumentIntegrations;

public class DeleteDocumentIntegrationCommandHandler : IRequestHandler<DeleteDocumentIntegrationCommand, Guid>
{
    private readonly IRepository<DocumentIntegration> _repository;
    private readonly IReadRepository<DocumentSyncLog> _syncLogRepository;
    private readonly ICurrentUser _currentUser;
    private readonly IUserService _userService;
    private readonly IRecurringJobScheduler _recurringJobScheduler;

    public DeleteDocumentIntegrationCommandHandler(
        IRepository<DocumentIntegration> repository,
        IReadRepository<DocumentSyncLog> syncLogRepository,
        ICurrentUser currentUser,
        IUserService userService,
        IRecurringJobScheduler recurringJobScheduler)
    {
        _repository = repository;
        _syncLogRepository = syncLogRepository;
        _currentUser = currentUser;
        _userService = userService;
        _recurringJobScheduler = recurringJobScheduler;
    }

    public async Task<Guid> Handle(
        DeleteDocumentIntegrationCommand request,
        CancellationToken cancellationToken)
    {
        // Get integration
        var integration = await _repository.FirstOrDefaultAsync(
            new GetDocumentIntegrationByIdSpecification(request.Id, _currentUser.GetTenant()),
            cancellationToken);

        if (integration == null)
            throw new NotFoundException("Integration not found.");

        // Admins skip the operator lookup entirely; every other caller is checked against the
        // loaded integration before anything changes.
        if (!_currentUser.IsInRole("Admin"))
        {
            var operatorId = await DocumentIntegrationOperatorAccess.ResolveCurrentUserOperatorIdAsync(
                _currentUser,
                _userService,
                cancellationToken);
            DocumentIntegrationOperatorAccess.EnsureNonAdminOwnsIntegration(_currentUser, operatorId, integration);
        }

        // Check for in-progress syncs
        var activeSyncLogs = await _syncLogRepository.AnyAsync(
            new HasActiveSyncLogsSpecification(request.Id),
            cancellationToken);

        // A running sync blocks deletion with a conflict, so the scheduled job and the entity are
        // both left as they were.
        if (activeSyncLogs)
            throw new ConflictException("Cannot delete integration while sync is in progress.");

        // Unscheduling comes before the delete, so if DeleteAsync fails the integration still
        // exists but no longer has its scheduled sync job.
        _recurringJobScheduler.UnscheduleSyncJob(integration.Id);

        // Delete
        await _repository.DeleteAsync(integration, cancellationToken);

        return integration.Id;
    }
}

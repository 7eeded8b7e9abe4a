/*
 * Queues a document sync to run again after a sync log ended as Failed or Interrupted, and returns
 * that log's id. It loads the sync log, then loads its integration with the caller's tenant.
 * Non-admins must own the integration. Next the status is checked and the newest checkpoint is
 * looked up and logged. The background job is given only the integration id and the "Resume"
 * label, so the checkpoint found here reaches the logs but not the job.
 */
using Pelrilia.Application.Common.Interfaces;
using Pelrilia.Application.Common.Persistence;
using Pelrilia.Core.Domain.Schema;
using Ardalis.Specification;
using MediatR;
using Microsoft.Extensions.Logging;
using System.ComponentModel.DataAnnotations;
using System.Linq.Expressions;

namespace Pelrilia.Application.Requests.DocumentIntegrations;

/// <summary>
/// MediatR handler whose steps each throw InvalidOperationException to stop before any job is
/// queued, so a rejected request leaves nothing enqueued.
/// </summary>
public class ResumeDocumentSyncRequestHandler : IRequestHandler<ResumeDocumentSyncRequest, Guid>
{
  private readonly IRepository<DocumentSyncLog> _syncLogRepository;
  private readonly IReadRepository<DocumentIntegration> _integrationRepository;
  private readonly IRepository<SyncCheckpoint> _checkpointRepository;
  private readonly IDocumentSyncService _syncService;
  private readonly IJobService _jobService;
  private readonly ICurrentUser _currentUser;
  private readonly Pelrilia.Application.Identity.Users.IUserService _userService;
  private readonly ILogger<ResumeDocumentSyncRequestHandler> _logger;

  public ResumeDocumentSyncRequestHandler(
      IRepository<DocumentSyncLog> syncLogRepository,
      IReadRepository<DocumentIntegration> integrationRepository,
      IRepository<SyncCheckpoint> checkpointRepository,
      IDocumentSyncService syncService,
      IJobService jobService,
      ICurrentUser currentUser,
      Pelrilia.Application.Identity.Users.IUserService userService,
      ILogger<ResumeDocumentSyncRequestHandler> logger)
  {
    _syncLogRepository = syncLogRepository;
    _integrationRepository = integrationRepository;
    _checkpointRepository = checkpointRepository;
    _syncService = syncService;
    _jobService = jobService;
    _currentUser = currentUser;
    _userService = userService;
    _logger = logger;
  }

  public async Task<Guid> Handle(ResumeDocumentSyncRequest request, CancellationToken cancellationToken)
  {
    _logger.LogInformation("Resuming sync from checkpoint for sync log {SyncLogId}", request.SyncLogId);

    var syncLog = await _syncLogRepository.GetByIdAsync(request.SyncLogId, cancellationToken);
    if (syncLog == null)
    {
      throw new InvalidOperationException($"Sync log {request.SyncLogId} not found");
    }

    // The integration is looked up by the id stored on the sync log together with the caller's
    // tenant; a null result, for any reason, is reported as a missing integration.
    var integrationSpec = new GetDocumentIntegrationByIdSpecification(syncLog.IntegrationId, _currentUser.GetTenant());
    var integration = await _integrationRepository.FirstOrDefaultAsync(integrationSpec, cancellationToken);
    if (integration == null)
    {
      throw new InvalidOperationException($"Integration {syncLog.IntegrationId} not found for sync log {request.SyncLogId}");
    }

    // Admins skip the ownership check. Other callers first get their operator id resolved, then
    // must own the integration, so a non-owner is refused before the sync status is ever checked.
    if (!_currentUser.IsInRole("Admin"))
    {
      var operatorId = await DocumentIntegrationOperatorAccess.ResolveCurrentUserOperatorIdAsync(
          _currentUser,
          _userService,
          cancellationToken);

      DocumentIntegrationOperatorAccess.EnsureNonAdminOwnsIntegration(
          _currentUser,
          operatorId,
          integration);
    }

    // Only allow resuming failed or interrupted syncs
    if (syncLog.Status != "Failed" && syncLog.Status != "Interrupted")
    {
      throw new InvalidOperationException($"Sync log {request.SyncLogId} is not in a resumable state (current status: {syncLog.Status})");
    }

    // Get the latest checkpoint for this sync
    var checkpointSpec = new GetLatestCheckpointSpecification(request.SyncLogId);
    // A missing checkpoint is not an error: the handler logs a warning and still enqueues the job.
    var checkpoint = await _checkpointRepository.FirstOrDefaultAsync(checkpointSpec, cancellationToken);
    if (checkpoint == null)
    {
      _logger.LogWarning("No checkpoint found for sync log {SyncLogId}, starting fresh sync", request.SyncLogId);
    }
    else
    {
      _logger.LogInformation("Found checkpoint for sync log {SyncLogId}: Phase={Phase}, Processed={Processed}",
          request.SyncLogId, checkpoint.Phase, checkpoint.ProcessedCount);
    }

    // Enqueue the resume sync job
    _jobService.Enqueue(() =>
        _syncService.ExecuteSyncAsync(syncLog.IntegrationId, "Resume", CancellationToken.None));

    // The job was enqueued with CancellationToken.None, so cancelling this request does not cancel
    // the queued sync. The returned value is the caller's own sync log id, not a new id.
    return request.SyncLogId;
  }
}

/// <summary>
/// Selects the single newest checkpoint for one sync log by CreatedAt. If two checkpoints share the
/// same CreatedAt, the query does not decide which one is returned.
/// </summary>
public class GetLatestCheckpointSpecification : Specification<SyncCheckpoint>
{
  public GetLatestCheckpointSpecification(Guid syncLogId)
  {
    Query.Where(c => c.SyncLogId == syncLogId)
         .OrderByDescending(c => c.CreatedAt)
         .Take(1);
  }
}

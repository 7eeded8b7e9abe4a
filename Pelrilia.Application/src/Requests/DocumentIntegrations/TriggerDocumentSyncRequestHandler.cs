using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using MediatR;
using Pelrilia.Application.Common.Exceptions;
using Pelrilia.Application.Common.Interfaces;
using Pelrilia.Application.Common.Persistence;
using Pelrilia.Application.Identity.Users;
using Pelrilia.Core.Domain.Schema;

namespace Pelrilia.Application.Requests.DocumentIntegrations;

/// <summary>
/// Trigger a manual document sync.
/// </summary>
public class TriggerDocumentSyncRequestHandler(
    IRepository<DocumentIntegration> repository,
    IRepository<DocumentSyncLog> syncLogRepository,
    IDocumentSyncService syncService,
    IJobService jobService,
    ICurrentUser currentUser,
    IUserService userService,
    IServiceScopeFactory serviceScopeFactory,
    ILogger<TriggerDocumentSyncRequestHandler> logger)
    : IRequestHandler<TriggerDocumentSyncCommand, Guid>
{
    // Abandoned sync window: syncs that started more than this many minutes ago are considered abandoned
    // and will be automatically cleaned up when a new sync is triggered
    private const int AbandonedSyncWindowMinutes = 15;

    /// <summary>
    /// Returns a random GUID that does not match the sync log the job creates; callers must poll
    /// sync status instead of using it.
    /// </summary>
    public async Task<Guid> Handle(TriggerDocumentSyncCommand request, CancellationToken cancellationToken)
    {
        var spec = new GetDocumentIntegrationByIdSpecification(request.IntegrationId, currentUser.GetTenant());
        var integration = await repository.FirstOrDefaultAsync(spec, cancellationToken);

        if (integration is null)
        {
            throw new NotFoundException("Integration not found.");
        }

        // Non-admin users can only trigger sync on their own operator's integrations
        if (!currentUser.IsInRole("Admin"))
        {
            var operatorId = await DocumentIntegrationOperatorAccess.ResolveCurrentUserOperatorIdAsync(currentUser, userService, cancellationToken);
            DocumentIntegrationOperatorAccess.EnsureNonAdminOwnsIntegration(currentUser, operatorId, integration);
        }

        // Inactive integrations are rejected even when Force is set.
        if (!integration.IsActive)
        {
            throw new ConflictException("Cannot trigger sync for inactive integration.");
        }

        // Check if there's already a running sync (unless Force is true)
        if (!request.Force)
        {
            // First, automatically clean up abandoned syncs (syncs that started more than 15 minutes ago)
            // This ensures that when a user tries to sync, old abandoned syncs are cleaned up first
            await CleanupAbandonedSyncsForIntegrationAsync(
                request.IntegrationId,
                AbandonedSyncWindowMinutes,
                cancellationToken);

            // Check for recent active syncs (started in the last 15 minutes)
            // This prevents duplicate syncs while allowing stale syncs to be cleaned up
            var recentSyncCutoff = DateTime.UtcNow.AddMinutes(-AbandonedSyncWindowMinutes);
            // Once abandoned logs are closed, any in-progress log that is still found must have
            // started within the window, so it blocks a duplicate.
            var recentSyncSpec = new GetRecentActiveSyncLogSpecification(request.IntegrationId, recentSyncCutoff);
            var activeSync = await syncLogRepository.FirstOrDefaultAsync(recentSyncSpec, cancellationToken);
            if (activeSync is not null)
            {
                // There's a recent sync in progress (started in last 15 minutes)
                // Previous abandoned syncs have been cleaned up above
                throw new ConflictException("A sync is already in progress for this integration.");
            }
        }

        // Enqueue background job for document sync
        // Hangfire will call ExecuteSyncAsync which will create the sync log
        var jobId = jobService.Enqueue(() => syncService.ExecuteSyncAsync(
            request.IntegrationId,
            request.SyncType ?? "Manual",
            CancellationToken.None));

        // Update sync log with job ID once it's created
        // Note: ExecuteSyncAsync creates the sync log, so we need to retrieve it and update it
        // We use a fallback approach: try multiple times with increasing delay to ensure job ID is set
        // The service also sets it, so this is just a fallback for edge cases
        _ = Task.Run(async () =>
        {
            // A fresh scope is needed because the request's scoped services may be disposed before
            // this background task runs.
            using var scope = serviceScopeFactory.CreateScope();
            try
            {
                var syncLogRepository = scope.ServiceProvider.GetRequiredService<IRepository<DocumentSyncLog>>();
                
                // Try up to 3 times with 1 second, then 2 second delays
                for (var attempt = 0; attempt < 3; attempt++)
                {
                    // Delays are 1 s, then 2 s, then 2 s. The request's token is used, so
                    // cancelling the request can end the loop early through the catch.
                    await Task.Delay(attempt == 0 ? 1000 : 2000, cancellationToken);
                    
                    // Get the most recent sync log for this integration that was created around the same time
                    // and doesn't have a job ID yet (within last minute)
                    var spec = new GetRecentActiveSyncLogSpecification(
                        request.IntegrationId,
                        DateTime.UtcNow.AddMinutes(-1));
                    // The one-minute window limits the match to a log started by this trigger,
                    // though a concurrent forced sync could also match.
                    var syncLog = await syncLogRepository.FirstOrDefaultAsync(spec, cancellationToken);

                    if (syncLog is not null)
                    {
                        // Only update if job ID is not already set (service might have set it)
                        if (string.IsNullOrEmpty(syncLog.JobId))
                        {
                            // The loop only stops once a log already has a job ID, so after this
                            // update the next attempt sees it set and breaks.
                            syncLog.SetJobId(jobId);
                            await syncLogRepository.UpdateAsync(syncLog, cancellationToken);
                            logger.LogInformation(
                                "Updated sync log {SyncLogId} with job ID {JobId} (fallback, attempt {Attempt})",
                                syncLog.Id, jobId, attempt + 1);
                        }
                        else
                        {
                            // Job ID already set, no need to continue
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Log but don't fail - the service will create the sync log and set the job ID
                // This fallback is just for edge cases where the service doesn't set it
                logger.LogWarning(ex, "Failed to update sync log with job ID {JobId} (fallback)", jobId);
            }
        });

        // Return a placeholder - the actual sync log ID will be created by the job
        // Frontend should poll for sync status instead
        return Guid.NewGuid();
    }

    /// <summary>
    /// Automatically clean up abandoned syncs for a specific integration.
    /// Abandoned syncs are those that have been in "InProgress" status for longer than the specified minutes.
    /// </summary>
    private async Task CleanupAbandonedSyncsForIntegrationAsync(
        Guid integrationId,
        int abandonedWindowMinutes,
        CancellationToken cancellationToken)
    {
        // Uses the same 15-minute window as the duplicate check, so no in-progress log falls in
        // neither group.
        var cutoff = DateTime.UtcNow.AddMinutes(-abandonedWindowMinutes);
        var abandonedSyncs = await syncLogRepository.ListAsync(
            new GetAbandonedSyncLogsForIntegrationSpecification(integrationId, cutoff),
            cancellationToken);

        if (abandonedSyncs.Any())
        {
            foreach (var sync in abandonedSyncs)
            {
                // Abandoned logs are closed with zero counts and a note, so they no longer appear
                // as active.
                sync.Complete(
                    DateTime.UtcNow,
                    0,
                    0,
                    0,
                    0,
                    0,
                    "Sync was abandoned and automatically cleaned up when starting new sync",
                    "Auto-cleaned by TriggerDocumentSyncRequestHandler");
                await syncLogRepository.UpdateAsync(sync, cancellationToken);
            }

            logger.LogWarning(
                "Automatically cleaned up {Count} abandoned sync logs for integration {IntegrationId}",
                abandonedSyncs.Count,
                integrationId);
        }
    }
}

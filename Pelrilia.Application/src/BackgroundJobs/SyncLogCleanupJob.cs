using Pelrilia.Core.Domain.Schema;
using Pelrilia.Application.Common.Persistence;
using Pelrilia.Application.Common.Interfaces;
using Ardalis.Specification;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Pelrilia.Application.BackgroundJobs;

/// <summary>
/// Background job for cleaning up old sync logs.
/// </summary>
public class SyncLogCleanupJob
{
    private readonly IRepository<DocumentSyncLog> _syncLogRepository;
    private readonly ILogger<SyncLogCleanupJob> _logger;
    private readonly SyncLogCleanupSettings _settings;

    public SyncLogCleanupJob(
        IRepository<DocumentSyncLog> syncLogRepository,
        IOptions<SyncLogCleanupSettings> settings,
        ILogger<SyncLogCleanupJob> logger)
    {
        _syncLogRepository = syncLogRepository;
        _logger = logger;
        // A missing options wrapper falls back to default settings instead of failing at
        // construction.
        _settings = settings?.Value ?? new SyncLogCleanupSettings();
    }

    /// <summary>
    /// Deletes sync logs older than the configured retention period.
    /// </summary>
    /// <param name="retentionDaysOverride">Number of days to retain logs. If not specified, uses default from settings.</param>
    public async Task CleanupOldLogsAsync(int? retentionDaysOverride = null, CancellationToken cancellationToken = default)
    {
        // An override wins over settings, even when it is zero. A zero value puts the cutoff at
        // the current time, so every log started before now is removed.
        var retentionDays = retentionDaysOverride ?? _settings.RetentionDays;

        _logger.LogInformation(
            "Starting sync log cleanup job. Retention period: {RetentionDays} days",
            retentionDays);

        // Abandoned logs are completed before the retention pass. A stuck log older than the
        // cutoff is therefore first marked finished and then deleted in the same run.
        try
        {
            // First, cleanup any abandoned sync logs (those stuck in "Started" status)
            await CleanupAbandonedSyncLogsAsync(cancellationToken);

            var cutoffDate = DateTime.UtcNow.AddDays(-retentionDays);

            // Use batching to avoid OOM issues with large tables
            var batchSize = _settings.BatchSize;
            int totalDeleted = 0;
            
            // Each batch is deleted before the next query runs, so the query always returns the
            // next-oldest remaining logs and needs no offset. Example: 2,500 old logs with
            // BatchSize 1,000 give batches of 1,000, 1,000 and 500, and the short batch ends the
            // loop.
            while (true)
            {
                // Get batch of old logs using specification
                var oldLogs = await _syncLogRepository.ListAsync(
                    new GetOldSyncLogsSpecification(cutoffDate, batchSize),
                    cancellationToken);

                if (oldLogs.Count == 0)
                {
                    // No more logs to delete
                    break;
                }

                // Delete the batch using repository's DeleteAsync for proper audit trail
                foreach (var log in oldLogs)
                {
                    await _syncLogRepository.DeleteAsync(log, cancellationToken);
                }
                
                totalDeleted += oldLogs.Count;

                _logger.LogInformation(
                    "Deleted batch of {Count} old sync logs",
                    oldLogs.Count);

                // If we deleted less than the batch size, we're done
                if (oldLogs.Count < batchSize)
                {
                    break;
                }
            }

            _logger.LogInformation(
                "Sync log cleanup completed. Total logs deleted: {TotalDeleted}",
                totalDeleted);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during sync log cleanup");
            // Rethrown after logging so the caller sees the run as failed.
            throw;
        }
    }

    /// <summary>
    /// Finds and cleans up abandoned sync logs - those stuck in "Started" status for too long
    /// without any activity. This typically happens when the background job is terminated
    /// without proper completion (e.g., failed computer, system crash).
    /// </summary>
    private async Task CleanupAbandonedSyncLogsAsync(CancellationToken cancellationToken = default)
    {
        // Consider a sync abandoned if it's been in "Started" status for more than 2 hours
        // This should be longer than any reasonable sync duration for this system
        var abandonedThreshold = DateTime.UtcNow.AddHours(-2);

        // The two-hour threshold is fixed here and is not read from settings.
        _logger.LogInformation(
            "Cleaning up abandoned sync logs older than {Threshold}",
            abandonedThreshold);

        try
        {
            // Abandoned logs are loaded in one query with no batch limit.
            var abandonedLogs = await _syncLogRepository.ListAsync(
                new GetAbandonedSyncLogsSpecification(abandonedThreshold),
                cancellationToken);

            int cleanedCount = 0;
            foreach (var log in abandonedLogs)
            {
                // Mark as failed with a descriptive error message
                log.Complete(
                    DateTime.UtcNow,
                    documentsProcessed: 0,
                    documentsAdded: 0,
                    documentsUpdated: 0,
                    documentsDeleted: 0,
                    documentsSkipped: 0,
                    "Sync was abandoned due to system restart or background job failure",
                    "Auto-cleaned by SyncLogCleanupJob");

                // Each log is saved on its own. If a save throws, the logs before it stay
                // completed and the rest keep their Started status, so the next run matches them
                // again.
                await _syncLogRepository.UpdateAsync(log, cancellationToken);
                cleanedCount++;
            }

            if (cleanedCount > 0)
            {
                _logger.LogWarning(
                    "Cleaned up {Count} abandoned sync logs that were stuck in 'Started' status",
                    cleanedCount);
            }
            else
            {
                _logger.LogInformation("No abandoned sync logs found");
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error cleaning up abandoned sync logs");
            // Don't throw - continue with cleanup even if abandoned log cleanup fails
        }
    }

    /// <summary>
    /// Placeholder for archiving old sync logs; currently only logs the start and completion.
    /// </summary>
    public async Task ArchiveOldLogsAsync(int archiveAfterDays = 30, CancellationToken cancellationToken = default)
    {
        _logger.LogInformation(
            "Starting sync log archival. Archive after: {ArchiveDays} days",
            archiveAfterDays);

        try
        {
            await Task.CompletedTask;

            _logger.LogInformation("Sync log archival completed (placeholder - not yet implemented)");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during sync log archival");
            throw;
        }
    }
}

/// <summary>
/// Specification for getting old sync logs with a limit for batching.
/// </summary>
public class GetOldSyncLogsSpecification : Specification<DocumentSyncLog>
{
    public GetOldSyncLogsSpecification(DateTime cutoffDate, int limit)
    {
        // Oldest first, so each batch takes the logs furthest past the cutoff. The comparison is
        // strict, so a log started exactly at the cutoff is kept.
        Query
            .Where(log => log.StartedAt < cutoffDate)
            .OrderBy(log => log.StartedAt)
            .Take(limit);
    }
}

/// <summary>
/// Specification for getting abandoned sync logs.
/// </summary>
public class GetAbandonedSyncLogsSpecification : Specification<DocumentSyncLog>
{
    public GetAbandonedSyncLogsSpecification(DateTime abandonedThreshold)
    {
        // Matches the exact status string "Started". A log started exactly at the threshold is not
        // yet treated as abandoned.
        Query
            .Where(log => log.Status == "Started" && log.StartedAt < abandonedThreshold)
            .OrderBy(log => log.StartedAt); // Clean oldest first
    }
}

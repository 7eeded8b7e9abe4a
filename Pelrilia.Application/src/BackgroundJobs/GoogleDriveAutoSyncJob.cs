using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Hangfire;
using Microsoft.Extensions.Logging;
using Pelrilia.Application.Common.Interfaces;
using Pelrilia.Application.Common.Persistence;
using Pelrilia.Application.Requests.DocumentIntegrations;
using Pelrilia.Core.Domain.Schema;
using Pelrilia.Domain.Common.Contracts;

namespace Pelrilia.Application.BackgroundJobs;

/// <summary>
/// Hangfire job that polls Google Drive integrations configured for auto-sync.
/// If syncs are overdue, they are enqueued individually for processing.
/// Note: This job processes data from ALL tenants (operators) in the system.
/// </summary>
public class GoogleDriveAutoSyncJob
{
    private readonly IRepository<DocumentIntegration> _integrationRepository;
    private readonly IDocumentSyncService _syncService;
    private readonly IJobService _jobService;
    private readonly IBackgroundJobTenantSetter _tenantSetter;
    private readonly ILogger<GoogleDriveAutoSyncJob> _logger;

    public GoogleDriveAutoSyncJob(
        IRepository<DocumentIntegration> integrationRepository,
        IDocumentSyncService syncService,
        IJobService jobService,
        IBackgroundJobTenantSetter tenantSetter,
        ILogger<GoogleDriveAutoSyncJob> logger)
    {
        _integrationRepository = integrationRepository;
        _syncService = syncService;
        _jobService = jobService;
        _tenantSetter = tenantSetter;
        _logger = logger;
    }

    /// <summary>
    /// Main entry point for the Hangfire job. Checks all active Google Drive integrations
    /// configured for auto-sync and enqueues jobs for those that are overdue for synchronization.
    /// Uses repository specifications to query database-side, avoiding unnecessary
    /// loading of all integrations into memory.
    /// Processes integrations from all operators/tenants in the system.
    /// </summary>
    public async Task ProcessReadyIntegrationsAsync(CancellationToken cancellationToken = default)
    {
        // One timestamp serves both as the cutoff for the query and as the start for the duration
        // log, so the run reports against the moment it began.
        var startTime = DateTime.UtcNow;
        
        _logger.LogInformation("Starting Google Drive auto-sync polling job");

        try
        {
            // Get database-side filtered integrations using specification
            var integrations = await _integrationRepository
                .ListAsync(new GetReadyForAutoSyncSpecification(startTime), cancellationToken);

            // With nothing due, the run returns before the summary log, so empty runs leave only a
            // debug entry.
            if (integrations.Count == 0)
            {
                _logger.LogDebug("No Google Drive integrations ready for auto-sync at {Time}", startTime);
                return;
            }

            _logger.LogInformation(
                "Found {Count} Google Drive integration(s) ready for auto-sync across all tenants",
                integrations.Count);

            // Group by TenantId for logging visibility (useful for debugging multi-tenant issues)
            var integrationsByTenant = integrations
                .GroupBy(i => i.TenantId)
                .ToList();

            // The breakdown is logged only when more than one tenant is involved; a single tenant
            // is already covered by the count above.
            if (integrationsByTenant.Count > 1)
            {
                _logger.LogDebug(
                    "Integrations distributed across {TenantCount} tenants: {TenantDistribution}",
                    integrationsByTenant.Count,
                    string.Join(", ", integrationsByTenant.Select(g => $"{g.Key}: {g.Count()}")));
            }

            // Group by both TenantId and OperatorId for detailed logging
            var integrationsByTenantAndOperator = integrations
                .GroupBy(i => new { i.TenantId, i.OperatorId })
                .ToList();

            // Groups are keyed on the tenant and operator pair, so the same operator id under two
            // tenants counts as two groups.
            if (integrationsByTenantAndOperator.Count > 1)
            {
                var operatorBreakdown = integrationsByTenantAndOperator
                    .GroupBy(g => g.Key.TenantId)
                    .Select(tenantGroup =>
                        $"{tenantGroup.Key}: {tenantGroup.Count()} operator(s) with {tenantGroup.Sum(g => g.Count())} integration(s)")
                    .ToList();

                _logger.LogDebug(
                    "Integrations by tenant and operator: {OperatorBreakdown}",
                    string.Join("; ", operatorBreakdown));
            }

            // Enqueue each ready integration individually
            int enqueuedCount = 0;
            int skippedCount = 0;
            int errorCount = 0;

            foreach (var integration in integrations)
            {
                try
                {
                    // Verify integration is still active with auto-sync enabled
                    if (!integration.IsActive || !integration.IsAutoSync)
                    {
                        _logger.LogDebug(
                            "Skipping integration {IntegrationId} - no longer active or auto-sync disabled",
                            integration.Id);
                        skippedCount++;
                        continue;
                    }

                    // Check if integration is still ready (NextSyncAt may have been updated between query and processing)
                    var now = DateTime.UtcNow;
                    // A null NextSyncAt counts as due, so an integration that has never been
                    // scheduled is queued on its first pass.
                    if (integration.NextSyncAt.HasValue && integration.NextSyncAt.Value > now)
                    {
                        _logger.LogDebug(
                            "Skipping integration {IntegrationId} - NextSyncAt ({NextSyncAt}) is in the future",
                            integration.Id,
                            integration.NextSyncAt);
                        skippedCount++;
                        continue;
                    }

                    // Enqueue sync job for this integration
                    var integrationId = integration.Id;
                    // This queues the sync service directly with CancellationToken.None, so the
                    // queued call runs without the tenant setup done by
                    // DocumentIntegrationSyncJob, and cancelling this poll does not stop it.
                    var jobId = _jobService.Enqueue(() => _syncService.ExecuteSyncAsync(integrationId, "AutoSync", CancellationToken.None));

                    // Update NextSyncAt to prevent duplicate enqueues
                    // Calculate next sync time from now plus the sync interval
                    var nextSyncAt = now.AddMinutes(integration.SyncIntervalMinutes);
                    // Moving NextSyncAt forward before the next poll keeps the same integration
                    // from being queued twice.
                    integration.UpdateSyncStatus(null, nextSyncAt);
                    
                    // If this save fails, the job is already queued while NextSyncAt stays in the
                    // past, so a later poll can queue it again. The integration is saved under its
                    // own tenant.
                    _tenantSetter.SetTenantId(integration.TenantId);
                    await _integrationRepository.UpdateAsync(integration, cancellationToken);

                    enqueuedCount++;
                    var operatorName = integration.Operator?.Name ?? "Unknown";
                    _logger.LogInformation(
                        "Enqueued auto-sync job {JobId} for Google Drive integration {IntegrationId} ({IntegrationName}) " +
                        "[Tenant: {TenantId}, Operator: {OperatorId} ({OperatorName})]. Next sync scheduled for {NextSyncAt}",
                        jobId,
                        integration.Id,
                        integration.Name,
                        integration.TenantId,
                        integration.OperatorId,
                        operatorName,
                        nextSyncAt);
                }
                catch (Exception ex)
                {
                    // One failing integration only raises the error count; the loop goes on with
                    // the rest.
                    errorCount++;
                    _logger.LogError(ex,
                        "Error processing integration {IntegrationId} ({IntegrationName}) for auto-sync",
                        integration.Id,
                        integration.Name);
                    // Continue processing other integrations even if one fails
                }
            }

            var duration = DateTime.UtcNow - startTime;
            _logger.LogInformation(
                "Google Drive auto-sync polling completed in {Duration}ms. Enqueued: {EnqueuedCount}, Skipped: {SkippedCount}, Errors: {ErrorCount}",
                duration.TotalMilliseconds,
                enqueuedCount,
                skippedCount,
                errorCount);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Fatal error during Google Drive auto-sync polling job");
            // Errors outside the loop are rethrown after logging so that Hangfire marks the run as
            // failed.
            throw;
        }
    }

}

using System;
using System.Linq;
using Hangfire;
using Microsoft.Extensions.Logging;
using Pelrilia.Application.Common.Interfaces;
using Pelrilia.Application.Common.Persistence;
using Pelrilia.Application.Requests.DocumentIntegrations;
using Pelrilia.Core.Domain.Schema;
using Pelrilia.Domain.Common.Contracts;

namespace Pelrilia.Application.BackgroundJobs;

/// <summary>
/// Hangfire job that runs the synchronization of a single document integration
/// within the context of its tenant.
/// </summary>
public class DocumentIntegrationSyncJob
{
    private readonly IDocumentSyncService _syncService;
    private readonly IBackgroundJobTenantSetter _tenantSetter;
    private readonly ILogger<DocumentIntegrationSyncJob> _logger;

    public DocumentIntegrationSyncJob(
        IDocumentSyncService syncService,
        IBackgroundJobTenantSetter tenantSetter,
        ILogger<DocumentIntegrationSyncJob> logger)
    {
        _syncService = syncService;
        _tenantSetter = tenantSetter;
        _logger = logger;
    }

    /// <summary>
    /// Processes a single integration's sync.
    /// Sets tenant context from the passed tenantId so the job runs in the correct tenant.
    /// If the integration no longer exists, the sync fails with a "not found" error;
    /// that case is logged and the job returns instead of failing.
    /// </summary>
    public async Task ExecuteAsync(Guid integrationId, string tenantId, CancellationToken cancellationToken = default)
    {
        // The tenant must be set before the sync call, because the sync resolves the integration
        // within the current tenant context.
        _tenantSetter.SetTenantId(tenantId);
        try
        {
            // The trigger label is fixed, so every sync started by this job is recorded as an
            // automatic one.
            await _syncService.ExecuteSyncAsync(integrationId, "AutoSync", cancellationToken);
        }
        catch (InvalidOperationException ex) when (ex.Message.Contains("not found", StringComparison.OrdinalIgnoreCase))
        {
            _logger.LogWarning(ex, "Integration {IntegrationId} no longer exists; skipping recurring sync (job may be orphaned).", integrationId);
        }
        finally
        {
            // Clearing in finally keeps a failed or cancelled run from leaving its tenant set for
            // whatever runs next on the same scope.
            _tenantSetter.SetTenantId(null);
        }
    }
}

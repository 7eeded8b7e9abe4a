/*
 * Called at start-up to register recurring Hangfire jobs: two fixed jobs under constant ids, then
 * one sync job for each auto-sync document integration found in the database, handed to
 * IRecurringJobScheduler. AddOrUpdate replaces a job that already has the id, so running this on
 * every start keeps one entry per id rather than adding copies.
 */
using Hangfire;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Pelrilia.Application.BackgroundJobs;
using Pelrilia.Application.Common.Interfaces;
using Pelrilia.Application.Common.Persistence;
using Pelrilia.Application.Requests.DocumentIntegrations;
using Pelrilia.Core.Domain.Schema;

namespace Pelrilia.Infrastructure.BackgroundJobs;

public static class DocumentSyncJobSetup
{
    /// <summary>
    /// Schedules the Google Drive poller, the sync-log cleanup, and the recurring sync of every
    /// active auto-sync integration of every tenant. Like the Jotform setup, a failure is logged
    /// and start-up goes on.
    /// </summary>
    public static async Task ConfigureDocumentSyncJobsAsync(IServiceProvider serviceProvider)
    {
        var logger = serviceProvider.GetRequiredService<ILogger<DocumentIntegrationSyncJob>>();

        try
        {
            // All schedules here are read in UTC, so they don't shift with the server's time zone.
            var utc = new RecurringJobOptions { TimeZone = TimeZoneInfo.Utc };
            RecurringJob.AddOrUpdate<GoogleDriveAutoSyncJob>(
                "google-drive-auto-sync",
                job => job.ProcessReadyIntegrationsAsync(CancellationToken.None),
                "*/5 * * * *",
                utc);
            RecurringJob.AddOrUpdate<SyncLogCleanupJob>(
                "sync-log-cleanup",
                job => job.CleanupOldLogsAsync(null, CancellationToken.None),
                Cron.Daily(),
                utc);

            // Scoped services such as the repository are resolved from a new scope, which is
            // disposed when the method returns.
            using var scope = serviceProvider.CreateScope();
            var integrations = await scope.ServiceProvider.GetRequiredService<IReadRepository<DocumentIntegration>>()
                .ListAsync(new GetAutoSyncDocumentIntegrationsSpecification());
            var scheduler = scope.ServiceProvider.GetRequiredService<IRecurringJobScheduler>();
            foreach (var integration in integrations)
            {
                scheduler.ScheduleSyncJob(integration.Id, integration.TenantId, integration.SyncIntervalMinutes);
            }

            logger.LogInformation("Document sync recurring jobs configured for {Count} auto-sync integrations", integrations.Count);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to configure document sync recurring jobs");
        }
    }
}

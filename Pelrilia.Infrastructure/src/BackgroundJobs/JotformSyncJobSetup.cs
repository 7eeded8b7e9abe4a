/*
 * Registers a recurring Hangfire job under a fixed id that calls SyncFormsAsync on
 * JotformFormsSyncJob every thirty minutes, with the cron read in UTC, and logs whether
 * registration succeeded.
 */
using Hangfire;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Pelrilia.Application.BackgroundJobs;

namespace Pelrilia.Infrastructure.BackgroundJobs;

public static class JotformSyncJobSetup
{
    public static void ConfigureJotformSyncJobs(IServiceProvider serviceProvider)
    {
        var logger = serviceProvider.GetRequiredService<ILogger<JotformFormsSyncJob>>();

        try
        {
            // AddOrUpdate replaces any definition already stored under the same id, so calling
            // this at every startup keeps a single schedule.
            RecurringJob.AddOrUpdate<JotformFormsSyncJob>(
                "sync-jotform-forms",
                job => job.SyncFormsAsync(CancellationToken.None),
                "*/30 * * * *",
                new RecurringJobOptions
                {
                    TimeZone = TimeZoneInfo.Utc
                });

            logger.LogInformation("Jotform forms sync recurring job configured successfully");
        }
        catch (Exception ex)
        {
            // The exception is logged and swallowed, so startup goes on without the schedule.
            logger.LogError(ex, "Failed to configure Jotform forms sync recurring jobs");
        }
    }
}

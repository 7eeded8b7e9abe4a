/*
 * Adapts Hangfire to the application's job interfaces. HangfireService forwards each enqueue,
 * schedule, requeue and delete call to Hangfire's static BackgroundJob API and returns its job id
 * or success flag. BackgroundJobTenantSetter holds a tenant id for the job that set it.
 * RecurringJobScheduler adds, replaces or removes one recurring sync job per document integration,
 * turning its interval in minutes into a cron expression read in UTC.
 */
using System.Linq.Expressions;
using Hangfire;
using Pelrilia.Application.BackgroundJobs;
using Pelrilia.Application.Common.Interfaces;

namespace Pelrilia.Infrastructure.BackgroundJobs;

public class HangfireService : IJobService
{
    public bool Delete(string jobId) => BackgroundJob.Delete(jobId);

    public bool Delete(string jobId, string fromState) => BackgroundJob.Delete(jobId, fromState);

    public string Enqueue(Expression<Func<Task>> methodCall) => BackgroundJob.Enqueue(methodCall);

    public string Enqueue<T>(Expression<Action<T>> methodCall) => BackgroundJob.Enqueue(methodCall);

    public string Enqueue(Expression<Action> methodCall) => BackgroundJob.Enqueue(methodCall);

    public string Enqueue<T>(Expression<Func<T, Task>> methodCall) => BackgroundJob.Enqueue(methodCall);

    public bool Requeue(string jobId) => BackgroundJob.Requeue(jobId);

    public bool Requeue(string jobId, string fromState) => BackgroundJob.Requeue(jobId, fromState);

    public string Schedule(Expression<Action> methodCall, TimeSpan delay) => BackgroundJob.Schedule(methodCall, delay);

    public string Schedule(Expression<Func<Task>> methodCall, TimeSpan delay) => BackgroundJob.Schedule(methodCall, delay);

    public string Schedule(Expression<Action> methodCall, DateTimeOffset enqueueAt) => BackgroundJob.Schedule(methodCall, enqueueAt);

    public string Schedule(Expression<Func<Task>> methodCall, DateTimeOffset enqueueAt) => BackgroundJob.Schedule(methodCall, enqueueAt);

    public string Schedule<T>(Expression<Action<T>> methodCall, TimeSpan delay) => BackgroundJob.Schedule(methodCall, delay);

    public string Schedule<T>(Expression<Func<T, Task>> methodCall, TimeSpan delay) => BackgroundJob.Schedule(methodCall, delay);

    public string Schedule<T>(Expression<Action<T>> methodCall, DateTimeOffset enqueueAt) => BackgroundJob.Schedule(methodCall, enqueueAt);

    public string Schedule<T>(Expression<Func<T, Task>> methodCall, DateTimeOffset enqueueAt) => BackgroundJob.Schedule(methodCall, enqueueAt);
}

/// <summary>
/// The tenant a background job works for; scoped, so it lives as long as the job's scope.
/// </summary>
public class BackgroundJobTenantSetter : IBackgroundJobTenantSetter
{
    /// <summary>
    /// Null until SetTenantId is called on this instance; GetCurrentTenantId then returns null
    /// despite its non-nullable type.
    /// </summary>
    private string? _tenantId;

    public void SetTenantId(string? tenantId) => _tenantId = tenantId;

    public string GetCurrentTenantId() => _tenantId!;
}

/// <summary>
/// One Hangfire recurring job per document integration, "document-sync-{id}".
/// </summary>
public class RecurringJobScheduler : IRecurringJobScheduler
{
    /// <summary>
    /// Scheduling and removal use the same id, so ScheduleSyncJob on an existing integration
    /// replaces its job instead of adding a second.
    /// </summary>
    public static string JobId(Guid integrationId) => $"document-sync-{integrationId}";

    public void ScheduleSyncJob(Guid integrationId, string tenantId, int intervalMinutes) =>
        RecurringJob.AddOrUpdate<DocumentIntegrationSyncJob>(
            JobId(integrationId),
            job => job.ExecuteAsync(integrationId, tenantId, CancellationToken.None),
            ToCron(intervalMinutes),
            new RecurringJobOptions { TimeZone = TimeZoneInfo.Utc });

    /// <summary>
    /// Does nothing when no job has the id.
    /// </summary>
    public void UnscheduleSyncJob(Guid integrationId) => RecurringJob.RemoveIfExists(JobId(integrationId));

    /// <summary>
    /// Under an hour the job runs every n minutes; longer intervals run on whole days, or else on
    /// whole hours (rounded down).
    /// </summary>
    internal static string ToCron(int intervalMinutes) => intervalMinutes switch
    {
        <= 0 => Cron.Hourly(),
        < 60 => $"*/{intervalMinutes} * * * *",
        _ when intervalMinutes % 1440 == 0 => $"0 0 */{intervalMinutes / 1440} * *",
        _ => $"0 */{intervalMinutes / 60} * * *"
    };
}

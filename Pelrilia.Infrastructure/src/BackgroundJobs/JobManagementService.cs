/*
 * Reads Hangfire job storage through its monitoring API, turns the results into the application's
 * job DTOs, and also deletes jobs, requeues them and reports totals. The public list methods pass
 * to per-state helpers. Each helper runs one blocking monitoring call on the thread pool, asks
 * storage for that state's total, and maps every entry with a mapper for that state. The
 * unfiltered list merges five states and pages the merged list in memory. A lookup by id maps the
 * full detail record and reads timings, retry, server and exception fields from the state history.
 * The public methods that have try blocks log any exception and rethrow it.
 */
using Hangfire;
using Hangfire.Storage;
using Hangfire.Storage.Monitoring;
using Microsoft.Extensions.Logging;
using Pelrilia.Application.Common.Interfaces;
using Pelrilia.Application.Dto;

namespace Pelrilia.Infrastructure.BackgroundJobs;

/// <summary>
/// Job management service using Hangfire
/// </summary>
public class JobManagementService : IJobManagementService, ITransientService
{
    /// <summary>
    /// Captured once per instance and shared by every read method; delete and requeue go through
    /// the static BackgroundJob client instead.
    /// </summary>
    private readonly Hangfire.Storage.IMonitoringApi _monitoringApi;
    private readonly ILogger<JobManagementService> _logger;

    public JobManagementService(
        ILogger<JobManagementService> logger)
    {
        // JobStorage.Current is read when the service is constructed, so Hangfire storage must
        // already be configured by the time this service is first resolved.
        _monitoringApi = JobStorage.Current.GetMonitoringApi();
        _logger = logger;
    }

    /// <summary>
    /// Gets job details by job ID
    /// </summary>
    public async Task<JobInfoDto?> GetJobByIdAsync(string jobId, CancellationToken cancellationToken = default)
    {
        try
        {
            // Task.Run moves the synchronous storage call off the caller's thread. The token only
            // stops the work if it is cancelled before the call starts; it does not interrupt a
            // call already running.
            var jobDetails = await Task.Run(() => _monitoringApi.JobDetails(jobId), cancellationToken);
            // A job id that storage does not know gives null to the caller rather than an
            // exception.
            if (jobDetails == null)
            {
                return null;
            }

            return MapToJobInfoDto(jobId, jobDetails);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting job {JobId}", jobId);
            // A bare throw keeps the original stack trace after logging.
            throw;
        }
    }

    /// <summary>
    /// Gets jobs by state with pagination
    /// </summary>
    public async Task<JobListDto> GetJobsAsync(int from = 0, int count = 20, string? state = null, CancellationToken cancellationToken = default)
    {
        try
        {
            // A null or empty state merges all states. Any other value must match one of the five
            // names exactly, with the same case. Otherwise the switch in
            // GetJobsByStateInternalAsync throws ArgumentException, which is logged and rethrown
            // here.
            if (!string.IsNullOrEmpty(state))
            {
                return await GetJobsByStateInternalAsync(state, from, count, cancellationToken);
            }

            // Get jobs from all states
            var allJobs = new List<JobInfoDto>();
            int totalCount = 0;

            // Get from all relevant states
            string[] states = { "Enqueued", "Failed", "Processing", "Scheduled", "Succeeded" };
            foreach (var s in states)
            {
                // Every state is read from offset zero up to from + count because the requested
                // offset applies to the merged list. The states are appended in array order, so
                // that order sets the order of the merged result.
                var stateJobs = await GetJobsByStateInternalAsync(s, 0, from + count, cancellationToken);
                allJobs.AddRange(stateJobs.Jobs);
                // TotalCount sums the number of jobs stored in each state.
                totalCount += stateJobs.TotalCount;
            }

            // Example with from=10 and count=5: each state returns at most 15 entries, so the
            // merged list holds at most 75. If Enqueued returns 12 entries, skipping 10 leaves
            // Enqueued entries 11 and 12, and the page is those two followed by the first three
            // Failed entries.
            var pagedJobs = allJobs.Skip(from).Take(count).ToList();

            // Count is the real page size, which can be smaller than the requested count near the
            // end of the list. TotalCount is not clipped to the page.
            return new JobListDto
            {
                Jobs = pagedJobs,
                TotalCount = totalCount,
                From = from,
                Count = pagedJobs.Count
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting jobs");
            throw;
        }
    }

    /// <summary>
    /// Gets jobs by state with pagination (internal implementation)
    /// </summary>
    private async Task<JobListDto> GetJobsByStateInternalAsync(string state, int from, int count, CancellationToken cancellationToken)
    {
        // The state names in this switch are the same strings GetJobsAsync loops over, so renaming
        // a case means changing both places.
        return state switch
        {
            "Enqueued" => await GetEnqueuedJobsInternalAsync(from, count, cancellationToken),
            "Failed" => await GetFailedJobsInternalAsync(from, count, cancellationToken),
            "Processing" => await GetProcessingJobsInternalAsync(from, count, cancellationToken),
            "Scheduled" => await GetScheduledJobsInternalAsync(from, count, cancellationToken),
            "Succeeded" => await GetSucceededJobsInternalAsync(from, count, cancellationToken),
            _ => throw new ArgumentException($"Unknown state: {state}", nameof(state))
        };
    }

    /// <summary>
    /// Gets enqueued jobs with pagination (internal)
    /// </summary>
    private async Task<JobListDto> GetEnqueuedJobsInternalAsync(int from, int count, CancellationToken cancellationToken)
    {
        // Only the queue named "default" is read. Jobs waiting in other queues are neither listed
        // nor counted here.
        var enqueuedJobs = await Task.Run(() => _monitoringApi.EnqueuedJobs("default", from, count), cancellationToken);

        // The total comes from a second storage call that runs on the caller's thread and is cast
        // from long to int. Storage can change between the two calls, so Count and TotalCount are
        // not guaranteed to agree.
        return new JobListDto
        {
            Jobs = enqueuedJobs.Select(j => MapToJobInfoDtoFromEnqueued(j.Key, j.Value)).ToList(),
            TotalCount = (int)_monitoringApi.EnqueuedCount("default"),
            From = from,
            Count = enqueuedJobs.Count
        };
    }

    /// <summary>
    /// Gets failed jobs with pagination (internal)
    /// </summary>
    private async Task<JobListDto> GetFailedJobsInternalAsync(int from, int count, CancellationToken cancellationToken)
    {
        // Here from and count are the offset and length that Hangfire's failed list takes. Jobs
        // are mapped together with their exception fields.
        var failedJobs = await Task.Run(() => _monitoringApi.FailedJobs(from, count), cancellationToken);

        return new JobListDto
        {
            Jobs = failedJobs.Select(j => MapToJobInfoDtoFromFailed(j.Key, j.Value)).ToList(),
            TotalCount = (int)_monitoringApi.FailedCount(),
            From = from,
            Count = failedJobs.Count
        };
    }

    /// <summary>
    /// Gets processing jobs with pagination (internal)
    /// </summary>
    private async Task<JobListDto> GetProcessingJobsInternalAsync(int from, int count, CancellationToken cancellationToken)
    {
        // Processing entries carry the server id and start time, which the mapper keeps.
        var processingJobs = await Task.Run(() => _monitoringApi.ProcessingJobs(from, count), cancellationToken);

        return new JobListDto
        {
            Jobs = processingJobs.Select(j => MapToJobInfoDtoFromProcessing(j.Key, j.Value)).ToList(),
            TotalCount = (int)_monitoringApi.ProcessingCount(),
            From = from,
            Count = processingJobs.Count
        };
    }

    /// <summary>
    /// Gets scheduled jobs with pagination (internal)
    /// </summary>
    private async Task<JobListDto> GetScheduledJobsInternalAsync(int from, int count, CancellationToken cancellationToken)
    {
        // Scheduled entries are mapped with their due time in CreatedAt; see
        // MapToJobInfoDtoFromScheduled.
        var scheduledJobs = await Task.Run(() => _monitoringApi.ScheduledJobs(from, count), cancellationToken);

        return new JobListDto
        {
            Jobs = scheduledJobs.Select(j => MapToJobInfoDtoFromScheduled(j.Key, j.Value)).ToList(),
            TotalCount = (int)_monitoringApi.ScheduledCount(),
            From = from,
            Count = scheduledJobs.Count
        };
    }

    /// <summary>
    /// Gets succeeded jobs with pagination (internal)
    /// </summary>
    private async Task<JobListDto> GetSucceededJobsInternalAsync(int from, int count, CancellationToken cancellationToken)
    {
        var succeededJobs = await Task.Run(() => _monitoringApi.SucceededJobs(from, count), cancellationToken);

        // SucceededListCount gives the length of the stored succeeded list, which is the list
        // being paged here.
        return new JobListDto
        {
            Jobs = succeededJobs.Select(j => MapToJobInfoDtoFromSucceeded(j.Key, j.Value)).ToList(),
            TotalCount = (int)_monitoringApi.SucceededListCount(),
            From = from,
            Count = succeededJobs.Count
        };
    }

    /// <summary>
    /// Gets jobs by state with pagination (public method)
    /// </summary>
    public async Task<JobListDto> GetJobsByStateAsync(string state, int from = 0, int count = 20, CancellationToken cancellationToken = default)
    {
        // This shares GetJobsAsync's path, so a null or empty state here returns the merged list
        // of all states, not an error.
        return await GetJobsAsync(from, count, state, cancellationToken);
    }

    /// <summary>
    /// Gets failed jobs with pagination
    /// </summary>
    public async Task<JobListDto> GetFailedJobsAsync(int from = 0, int count = 20, CancellationToken cancellationToken = default)
    {
        // Unlike GetJobsAsync, this and the other direct per-state methods have no try block, so
        // their exceptions reach the caller without being logged.
        return await GetFailedJobsInternalAsync(from, count, cancellationToken);
    }

    /// <summary>
    /// Gets succeeded jobs with pagination
    /// </summary>
    public async Task<JobListDto> GetSucceededJobsAsync(int from = 0, int count = 20, CancellationToken cancellationToken = default)
    {
        return await GetSucceededJobsInternalAsync(from, count, cancellationToken);
    }

    /// <summary>
    /// Gets processing jobs with pagination
    /// </summary>
    public async Task<JobListDto> GetProcessingJobsAsync(int from = 0, int count = 20, CancellationToken cancellationToken = default)
    {
        return await GetProcessingJobsInternalAsync(from, count, cancellationToken);
    }

    /// <summary>
    /// Gets scheduled jobs with pagination
    /// </summary>
    public async Task<JobListDto> GetScheduledJobsAsync(int from = 0, int count = 20, CancellationToken cancellationToken = default)
    {
        return await GetScheduledJobsInternalAsync(from, count, cancellationToken);
    }

    /// <summary>
    /// Deletes a job
    /// </summary>
    public async Task<bool> DeleteJobAsync(string jobId, CancellationToken cancellationToken = default)
    {
        try
        {
            // BackgroundJob.Delete returns whether the move to the Deleted state was applied. A
            // false result is passed through as it is, not thrown.
            return await Task.Run(() => BackgroundJob.Delete(jobId), cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error deleting job {JobId}", jobId);
            throw;
        }
    }

    /// <summary>
    /// Requeues a job
    /// </summary>
    public async Task<bool> RequeueJobAsync(string jobId, CancellationToken cancellationToken = default)
    {
        try
        {
            // Requeue moves the job back to the Enqueued state and returns whether that change was
            // applied.
            return await Task.Run(() => BackgroundJob.Requeue(jobId), cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error requeuing job {JobId}", jobId);
            throw;
        }
    }

    /// <summary>
    /// Gets job statistics
    /// </summary>
    public async Task<JobStatisticsDto> GetJobStatisticsAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // All counters come from one storage call, so they are read together rather than
            // through separate count queries.
            var stats = await Task.Run(() => _monitoringApi.GetStatistics(), cancellationToken);

            // Awaiting is nullable in Hangfire's statistics and is reported as 0 when storage
            // gives no value. The other counters are copied as they are.
            return new JobStatisticsDto
            {
                Enqueued = stats.Enqueued,
                Failed = stats.Failed,
                Recurring = stats.Recurring,
                Processing = stats.Processing,
                Scheduled = stats.Scheduled,
                Succeeded = stats.Succeeded,
                Deleted = stats.Deleted,
                Awaiting = stats.Awaiting ?? 0,
                Servers = stats.Servers
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting job statistics");
            throw;
        }
    }

    #region Mapping Methods

    /// <summary>
    /// Builds the full DTO from a job's detail record. The current state gives State, the retry
    /// count and the server fields; the history gives timestamps, duration and exception fields.
    /// </summary>
    private static JobInfoDto MapToJobInfoDto(string jobId, JobDetailsDto jobDetails)
    {
        // Hangfire lists the history newest first, so its first entry is the current state; a job
        // with no history is reported as "Unknown".
        var lastState = jobDetails.History?.FirstOrDefault();
        var stateName = lastState?.StateName ?? "Unknown";
        // Data from the newest history entry; it stays null for a job with no history, and the
        // fields read from it then stay null too.
        var stateData = lastState?.Data;

        // Extract duration from succeeded state if available
        var succeededState = jobDetails.History?.FirstOrDefault(h => h.StateName == "Succeeded");
        long? duration = null;
        // Example: a Succeeded entry whose PerformanceDuration is "1250" gives Duration 1250. A
        // missing or non-numeric value leaves Duration null.
        if (succeededState?.Data != null && succeededState.Data.TryGetValue("PerformanceDuration", out var dur))
        {
            if (long.TryParse(dur?.ToString(), out var parsedDur))
            {
                duration = parsedDur;
            }
        }

        // Extract retry count
        int? retryCount = null;
        // Only the current state's data is searched, so the retry count appears only while the
        // newest entry carries RetryCount.
        if (stateData != null && stateData.TryGetValue("RetryCount", out var rc))
        {
            if (int.TryParse(rc?.ToString(), out var parsedRc))
            {
                retryCount = parsedRc;
            }
        }

        // History is newest first, so StartedAt and FailedAt take the latest Processing or Failed
        // entry; a job that ran twice reports its second start. State and StateName always hold
        // the same value.
        return new JobInfoDto
        {
            JobId = jobId,
            State = stateName,
            StateName = stateName,
            CreatedAt = jobDetails.CreatedAt,
            StartedAt = jobDetails.History?.FirstOrDefault(h => h.StateName == "Processing")?.CreatedAt,
            SucceededAt = succeededState?.CreatedAt,
            FailedAt = jobDetails.History?.FirstOrDefault(h => h.StateName == "Failed")?.CreatedAt,
            MethodName = jobDetails.Job?.Method?.Name,
            Arguments = jobDetails.Job?.Args != null ? string.Join(", ", jobDetails.Job.Args) : null,
            ExceptionMessage = GetExceptionFromHistory(jobDetails.History, "ExceptionMessage"),
            ExceptionType = GetExceptionFromHistory(jobDetails.History, "ExceptionType"),
            ExceptionDetails = GetExceptionFromHistory(jobDetails.History, "ExceptionDetails"),
            Duration = duration,
            RetryAttempt = retryCount,
            Queue =jobDetails.Job?.Queue,
            ServerId = GetValueFromDictionary(stateData, "ServerId"),
            ServerName = GetValueFromDictionary(stateData, "ServerName")
        };
    }

    /// <summary>
    /// The enqueued list gives no timestamps, so every time field stays null.
    /// </summary>
    private static JobInfoDto MapToJobInfoDtoFromEnqueued(string jobId, EnqueuedJobDto dto)
    {
        return new JobInfoDto
        {
            JobId = jobId,
            State = "Enqueued",
            StateName = "Enqueued",
            MethodName = dto.Job?.Method?.Name,
            Arguments = dto.Job?.Args != null ? string.Join(", ", dto.Job.Args) : null,
            Queue = dto.Job?.Queue
        };
    }

    /// <summary>
    /// CreatedAt is filled with the failure time because the failed list gives no creation time.
    /// </summary>
    private static JobInfoDto MapToJobInfoDtoFromFailed(string jobId, FailedJobDto dto)
    {
        return new JobInfoDto
        {
            JobId = jobId,
            State = "Failed",
            StateName = "Failed",
            CreatedAt = dto.FailedAt,
            FailedAt = dto.FailedAt,
            MethodName = dto.Job?.Method?.Name,
            Arguments = dto.Job?.Args != null ? string.Join(", ", dto.Job.Args) : null,
            ExceptionMessage = dto.ExceptionMessage,
            ExceptionType = dto.ExceptionType,
            ExceptionDetails = dto.ExceptionDetails
        };
    }

    /// <summary>
    /// Only the start time and server id are known for a running job; the timing and exception
    /// fields stay null.
    /// </summary>
    private static JobInfoDto MapToJobInfoDtoFromProcessing(string jobId, ProcessingJobDto dto)
    {
        return new JobInfoDto
        {
            JobId = jobId,
            State = "Processing",
            StateName = "Processing",
            StartedAt = dto.StartedAt,
            MethodName = dto.Job?.Method?.Name,
            Arguments = dto.Job?.Args != null ? string.Join(", ", dto.Job.Args) : null,
            ServerId = dto.ServerId
        };
    }

    /// <summary>
    /// CreatedAt holds EnqueueAt, the time the job is due to run, not when it was created.
    /// </summary>
    private static JobInfoDto MapToJobInfoDtoFromScheduled(string jobId, ScheduledJobDto dto)
    {
        return new JobInfoDto
        {
            JobId = jobId,
            State = "Scheduled",
            StateName = "Scheduled",
            CreatedAt = dto.EnqueueAt,
            MethodName = dto.Job?.Method?.Name,
            Arguments = dto.Job?.Args != null ? string.Join(", ", dto.Job.Args) : null
        };
    }

    /// <summary>
    /// StartedAt is worked out backwards. Unary minus binds before ??, so a null TotalDuration
    /// subtracts 0 and StartedAt equals SucceededAt. Example: SucceededAt 12:00:05.000 with
    /// TotalDuration 5000 gives StartedAt 12:00:00.000.
    /// </summary>
    private static JobInfoDto MapToJobInfoDtoFromSucceeded(string jobId, SucceededJobDto dto)
    {
        return new JobInfoDto
        {
            JobId = jobId,
            State = "Succeeded",
            StateName = "Succeeded",
            StartedAt = dto.SucceededAt?.AddMilliseconds(-dto.TotalDuration ?? 0),
            SucceededAt = dto.SucceededAt,
            MethodName = dto.Job?.Method?.Name,
            Arguments = dto.Job?.Args != null ? string.Join(", ", dto.Job.Args) : null,
            Duration = dto.TotalDuration
        };
    }

    /// <summary>
    /// Reads one exception field from the newest Failed entry. It returns null when there is no
    /// history, no Failed entry, no data, or no such key.
    /// </summary>
    private static string? GetExceptionFromHistory(IList<StateHistoryDto>? history, string property)
    {
        if (history == null)
            return null;

        var failedState = history.FirstOrDefault(h => h.StateName == "Failed");
        if (failedState?.Data == null)
            return null;

        // When the key is absent, TryGetValue leaves value null, and that null is the result.
        failedState.Data.TryGetValue(property, out var value);
        return value;
    }

    /// <summary>
    /// The null dictionary check lets callers pass a job's state data without checking it first.
    /// </summary>
    private static string? GetValueFromDictionary(IDictionary<string, string>? dictionary, string key)
    {
        if (dictionary == null)
            return null;

        dictionary.TryGetValue(key, out var value);
        return value;
    }

    #endregion
}

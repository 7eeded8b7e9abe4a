/*
 * Declares inspection and control of background jobs. One job can be fetched by ID, with a null
 * result possible. Jobs can be listed in pages, either by a state string or through the Failed,
 * Succeeded, Processing and Scheduled shortcuts. A job can be deleted or requeued by ID, with the
 * outcome reported as a bool, and aggregate statistics can be read.
 */
using Pelrilia.Application.Dto;
using Pelrilia.Application.Common.Interfaces;

namespace Pelrilia.Application.Common.Interfaces;

/// <summary>
/// Service for managing Hangfire jobs
/// </summary>
public interface IJobManagementService : ITransientService
{
    Task<JobInfoDto?> GetJobByIdAsync(string jobId, CancellationToken cancellationToken = default);
    /// <summary>
    /// from is the starting offset and count the number of jobs requested, so the defaults return
    /// the first 20.
    /// </summary>
    Task<JobListDto> GetJobsAsync(int from = 0, int count = 20, string? state = null, CancellationToken cancellationToken = default);
    Task<JobListDto> GetJobsByStateAsync(string state, int from = 0, int count = 20, CancellationToken cancellationToken = default);
    Task<JobListDto> GetFailedJobsAsync(int from = 0, int count = 20, CancellationToken cancellationToken = default);
    Task<JobListDto> GetSucceededJobsAsync(int from = 0, int count = 20, CancellationToken cancellationToken = default);
    Task<JobListDto> GetProcessingJobsAsync(int from = 0, int count = 20, CancellationToken cancellationToken = default);
    Task<JobListDto> GetScheduledJobsAsync(int from = 0, int count = 20, CancellationToken cancellationToken = default);
    /// <summary>
    /// false reports that the delete did not succeed for this job ID.
    /// </summary>
    Task<bool> DeleteJobAsync(string jobId, CancellationToken cancellationToken = default);
    Task<bool> RequeueJobAsync(string jobId, CancellationToken cancellationToken = default);
    Task<JobStatisticsDto> GetJobStatisticsAsync(CancellationToken cancellationToken = default);
}

/*
 * Returns the job attached to one sync log as a JobListDto that holds at most one entry. A missing
 * sync log and a sync log without a job ID both give an empty list with zero counts, not an error.
 * Otherwise, the single job is fetched from the job management service and included only if found.
 */
using MediatR;
using Pelrilia.Application.Common.Interfaces;
using Pelrilia.Application.Common.Persistence;
using Pelrilia.Application.Dto;
using Pelrilia.Core.Domain.Schema;

namespace Pelrilia.Application.Requests.Jobs;

public class GetJobsBySyncLogRequestHandler : IRequestHandler<GetJobsBySyncLogRequest, JobListDto>
{
    private readonly IReadRepository<DocumentSyncLog> _syncLogRepository;
    private readonly IJobManagementService _jobManagementService;

    public GetJobsBySyncLogRequestHandler(
        IReadRepository<DocumentSyncLog> syncLogRepository,
        IJobManagementService jobManagementService)
    {
        _syncLogRepository = syncLogRepository;
        _jobManagementService = jobManagementService;
    }

    public async Task<JobListDto> Handle(GetJobsBySyncLogRequest request, CancellationToken cancellationToken)
    {
        var syncLog = await _syncLogRepository.GetByIdAsync(request.SyncLogId, cancellationToken);

        // An unknown SyncLogId gives an empty result rather than a not-found error, so callers
        // can't tell it apart from a log with no job.
        if (syncLog == null)
        {
            return new JobListDto
            {
                Jobs = new List<JobInfoDto>(),
                TotalCount = 0,
                From = 0,
                Count = 0
            };
        }

        // If no job ID is associated with this sync log, return empty
        if (string.IsNullOrEmpty(syncLog.JobId))
        {
            return new JobListDto
            {
                Jobs = new List<JobInfoDto>(),
                TotalCount = 0,
                From = 0,
                Count = 0
            };
        }

        // Get the specific job by ID
        var job = await _jobManagementService.GetJobByIdAsync(syncLog.JobId, cancellationToken);

        var jobs = new List<JobInfoDto>();
        if (job != null)
        {
            jobs.Add(job);
        }

        // TotalCount and Count are both 1 when the job was found and both 0 when it wasn't, and
        // From is always 0.
        return new JobListDto
        {
            Jobs = jobs,
            TotalCount = job != null ? 1 : 0,
            From = 0,
            Count = job != null ? 1 : 0
        };
    }
}

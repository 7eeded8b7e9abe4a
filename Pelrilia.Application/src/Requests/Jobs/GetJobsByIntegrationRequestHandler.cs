/*
 * Builds a paged job list for one integration. It loads the integration's sync logs that have a
 * job ID, newest StartedAt first, and resolves each job through the job management service one at
 * a time. Logs whose job can't be found are dropped, so TotalCount counts only the jobs that
 * resolved. Paging is applied in memory after every job has been fetched.
 */
using Ardalis.Specification;
using MediatR;
using Pelrilia.Application.Common.Interfaces;
using Pelrilia.Application.Common.Persistence;
using Pelrilia.Application.Dto;
using Pelrilia.Core.Domain.Schema;

namespace Pelrilia.Application.Requests.Jobs;

public class GetJobsByIntegrationRequestHandler : IRequestHandler<GetJobsByIntegrationRequest, JobListDto>
{
    private readonly IReadRepository<DocumentSyncLog> _syncLogRepository;
    private readonly IJobManagementService _jobManagementService;

    public GetJobsByIntegrationRequestHandler(
        IReadRepository<DocumentSyncLog> syncLogRepository,
        IJobManagementService jobManagementService)
    {
        _syncLogRepository = syncLogRepository;
        _jobManagementService = jobManagementService;
    }

    public async Task<JobListDto> Handle(GetJobsByIntegrationRequest request, CancellationToken cancellationToken)
    {
        // Get all sync logs for this integration
        var syncLogs = await _syncLogRepository.ListAsync(
            new GetSyncLogsByIntegrationSpecification(request.IntegrationId), cancellationToken);

        // Get job IDs from sync logs and fetch the actual jobs
        var jobs = new List<JobInfoDto>();
        // This repeats the specification's filter, which guarantees that the null-forgiving JobId
        // below is never null or empty.
        foreach (var syncLog in syncLogs.Where(sl => !string.IsNullOrEmpty(sl.JobId)))
        {
            // Each sync log costs one sequential service call, so the cost grows with the
            // integration's full history regardless of page size.
            var job = await _jobManagementService.GetJobByIdAsync(syncLog.JobId!, cancellationToken);
            if (job != null)
            {
                jobs.Add(job);
            }
        }

        // Apply pagination
        var from = (request.PageNumber - 1) * request.PageSize;
        // For example, PageNumber 3 and PageSize 10 give from = 20, so with 25 resolved jobs the
        // page holds 5 and TotalCount is 25.
        var pagedJobs = jobs
            .Skip(from)
            .Take(request.PageSize)
            .ToList();

        return new JobListDto
        {
            Jobs = pagedJobs,
            TotalCount = jobs.Count,
            From = from,
            Count = pagedJobs.Count
        };
    }
}

/// <summary>
/// Selects an integration's sync logs that reference a job, newest first, which sets the order of
/// the resulting job list.
/// </summary>
public class GetSyncLogsByIntegrationSpecification : Specification<DocumentSyncLog>
{
    public GetSyncLogsByIntegrationSpecification(Guid integrationId)
    {
        Query
            .Where(sl => sl.IntegrationId == integrationId && !string.IsNullOrEmpty(sl.JobId))
            .OrderByDescending(sl => sl.StartedAt);
    }
}

/*
 * Provides MediatR handlers that each pass one job request straight to the job management service.
 * These cover fetching one job, listing jobs optionally filtered by state, listing jobs by state,
 * deleting, requeuing and reading statistics. The two list handlers turn a 1-based page into a
 * start offset and a count before calling the service. Every result, including nulls and bools,
 * comes back unchanged from the service.
 */
using MediatR;
using Pelrilia.Application.Common.Interfaces;
using Pelrilia.Application.Common.Persistence;
using Pelrilia.Application.Dto;
using Pelrilia.Core.Domain.Schema;

namespace Pelrilia.Application.Requests.Jobs;

public class GetJobRequestHandler : IRequestHandler<GetJobRequest, JobInfoDto?>
{
    private readonly IJobManagementService _jobManagementService;

    public GetJobRequestHandler(IJobManagementService jobManagementService)
    {
        _jobManagementService = jobManagementService;
    }

    public async Task<JobInfoDto?> Handle(GetJobRequest request, CancellationToken cancellationToken)
    {
        // The result is nullable, so an unknown job ID comes back as null rather than as an
        // exception thrown here.
        return await _jobManagementService.GetJobByIdAsync(request.JobId, cancellationToken);
    }
}

public class GetJobsRequestHandler : IRequestHandler<GetJobsRequest, JobListDto>
{
    private readonly IJobManagementService _jobManagementService;

    public GetJobsRequestHandler(IJobManagementService jobManagementService)
    {
        _jobManagementService = jobManagementService;
    }

    public async Task<JobListDto> Handle(GetJobsRequest request, CancellationToken cancellationToken)
    {
        // For example, PageNumber 2 and PageSize 25 give from = 25 and count = 25, which is the
        // second block of 25 jobs.
        var from = (request.PageNumber - 1) * request.PageSize;
        var count = request.PageSize;

        // State is passed through unchanged, and the service decides how a missing state is
        // handled.
        return await _jobManagementService.GetJobsAsync(from, count, request.State, cancellationToken);
    }
}

public class GetJobsByStateRequestHandler : IRequestHandler<GetJobsByStateRequest, JobListDto>
{
    private readonly IJobManagementService _jobManagementService;

    public GetJobsByStateRequestHandler(IJobManagementService jobManagementService)
    {
        _jobManagementService = jobManagementService;
    }

    public async Task<JobListDto> Handle(GetJobsByStateRequest request, CancellationToken cancellationToken)
    {
        // With GetJobsByStateRequestValidator's bounds of PageNumber ≥ 1 and PageSize from 1 to
        // 100, from is 0 or more and count is at most 100.
        var from = (request.PageNumber - 1) * request.PageSize;
        var count = request.PageSize;

        return await _jobManagementService.GetJobsByStateAsync(request.State, from, count, cancellationToken);
    }
}

public class DeleteJobRequestHandler : IRequestHandler<DeleteJobRequest, bool>
{
    private readonly IJobManagementService _jobManagementService;

    public DeleteJobRequestHandler(IJobManagementService jobManagementService)
    {
        _jobManagementService = jobManagementService;
    }

    public async Task<bool> Handle(DeleteJobRequest request, CancellationToken cancellationToken)
    {
        // The bool comes straight from the service, so this handler adds no meaning of its own to
        // true or false.
        return await _jobManagementService.DeleteJobAsync(request.JobId, cancellationToken);
    }
}

public class RequeueJobRequestHandler : IRequestHandler<RequeueJobRequest, bool>
{
    private readonly IJobManagementService _jobManagementService;

    public RequeueJobRequestHandler(IJobManagementService jobManagementService)
    {
        _jobManagementService = jobManagementService;
    }

    public async Task<bool> Handle(RequeueJobRequest request, CancellationToken cancellationToken)
    {
        // As with delete, the service alone decides whether the requeue succeeded.
        return await _jobManagementService.RequeueJobAsync(request.JobId, cancellationToken);
    }
}

public class GetJobStatisticsRequestHandler : IRequestHandler<GetJobStatisticsRequest, JobStatisticsDto>
{
    private readonly IJobManagementService _jobManagementService;

    public GetJobStatisticsRequestHandler(IJobManagementService jobManagementService)
    {
        _jobManagementService = jobManagementService;
    }

    public async Task<JobStatisticsDto> Handle(GetJobStatisticsRequest request, CancellationToken cancellationToken)
    {
        // The request carries no fields, so only the cancellation token is passed on.
        return await _jobManagementService.GetJobStatisticsAsync(cancellationToken);
    }
}

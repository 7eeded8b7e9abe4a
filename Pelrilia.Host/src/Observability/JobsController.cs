/*
 * Exposes read and management HTTP endpoints over background jobs. Each endpoint builds an
 * application request object from route and query values. It hands that request, with a success
 * message, to the inherited ExecuteTypedRequestAsync, typed by the DTO that the 200 response
 * declares. The four state shortcuts and the state route all produce the same
 * GetJobsByStateRequest, differing only in the state string, so they share one result shape,
 * JobListDto. Reads require the View permission on Hangfire, deletion requires Delete and requeue
 * requires Update, while the integration lookup is gated by View on DocumentIntegrations instead.
 */
using Microsoft.AspNetCore.Mvc;
using NSwag.Annotations;
using Pelrilia.Application.Common.Models;
using Pelrilia.Application.Dto;
using Pelrilia.Application.Requests.Jobs;
using Pelrilia.Infrastructure.Auth.Permissions;

namespace Pelrilia.Host.Controllers.Observability;

/// <summary>
/// Jobs management endpoints using Hangfire.
/// </summary>
public class JobsController : ObservabilityBaseController
{
    /// <summary>
    /// The {jobId} route is a single parameter segment. ASP.NET Core routing gives literal segments
    /// such as failed, succeeded, processing, scheduled and statistics precedence over it, so GET
    /// failed reaches GetFailedJobsAsync rather than looking up a job whose id is the text failed.
    /// A new literal route added here will shadow any job id with the same text.
    /// </summary>
    [HttpGet("{jobId}")]
    [MustHavePermission("View", "Hangfire")]
    [OpenApiOperation("Get job information by job ID.", "")]
    [ProducesResponseType(typeof(Pelrilia.Application.Common.Response.ApiResponse<JobInfoDto>), 200)]
    [ProducesResponseType(typeof(Pelrilia.Application.Common.Response.ApiResponse), 404)]
    [ProducesResponseType(typeof(Pelrilia.Application.Common.Response.ApiResponse), 401)]
    [ProducesResponseType(typeof(Pelrilia.Application.Common.Response.ApiResponse), 500)]
    public Task<IActionResult> GetJobAsync(string jobId)
    {
        // The route value is wrapped as received, with no trimming or checks in this method, so an
        // empty or unknown id is passed on as is.
        var request = new GetJobRequest { JobId = jobId };
        return ExecuteTypedRequestAsync<GetJobRequest, JobInfoDto>(request, "Job information retrieved successfully.");
    }

    /// <summary>
    /// The whole GetJobsRequest, including its optional state filter and paging values, is bound
    /// from the query string. The state routes below differ: they assemble their request from a
    /// route value plus a separate PaginationFilter.
    /// </summary>
    [HttpGet]
    [MustHavePermission("View", "Hangfire")]
    [OpenApiOperation("Get list of jobs with optional state filter.", "")]
    [ProducesResponseType(typeof(Pelrilia.Application.Common.Response.ApiResponse<JobListDto>), 200)]
    [ProducesResponseType(typeof(Pelrilia.Application.Common.Response.ApiResponse), 400)]
    [ProducesResponseType(typeof(Pelrilia.Application.Common.Response.ApiResponse), 401)]
    [ProducesResponseType(typeof(Pelrilia.Application.Common.Response.ApiResponse), 500)]
    public Task<IActionResult> GetJobsAsync([FromQuery] GetJobsRequest request)
    {
        return ExecuteTypedRequestAsync<GetJobsRequest, JobListDto>(request, "Jobs retrieved successfully.");
    }


    /// <summary>
    /// The state segment is copied into the request unchanged, so callers must spell it in the form
    /// the job store expects. The literal routes below are fixed shortcuts for four of these
    /// values.
    /// </summary>
    [HttpGet("state/{state}")]
    [MustHavePermission("View", "Hangfire")]
    [OpenApiOperation("Get jobs by state (Enqueued, Failed, Processing, Scheduled, Succeeded, etc.).", "")]
    [ProducesResponseType(typeof(Pelrilia.Application.Common.Response.ApiResponse<JobListDto>), 200)]
    [ProducesResponseType(typeof(Pelrilia.Application.Common.Response.ApiResponse), 400)]
    [ProducesResponseType(typeof(Pelrilia.Application.Common.Response.ApiResponse), 401)]
    [ProducesResponseType(typeof(Pelrilia.Application.Common.Response.ApiResponse), 500)]
    public Task<IActionResult> GetJobsByStateAsync(
        string state,
        [FromQuery] PaginationFilter pagination)
    {
        // PageNumber and PageSize are copied field by field from the bound PaginationFilter. Any
        // paging field later added to the filter must also be copied here and in each sibling
        // method, or it will be dropped without notice.
        var request = new GetJobsByStateRequest
        {
            State = state,
            PageNumber = pagination.PageNumber,
            PageSize = pagination.PageSize
        };
        return ExecuteTypedRequestAsync<GetJobsByStateRequest, JobListDto>(request, "Jobs retrieved successfully.");
    }

    [HttpGet("failed")]
    [MustHavePermission("View", "Hangfire")]
    [OpenApiOperation("Get failed jobs.", "")]
    [ProducesResponseType(typeof(Pelrilia.Application.Common.Response.ApiResponse<JobListDto>), 200)]
    [ProducesResponseType(typeof(Pelrilia.Application.Common.Response.ApiResponse), 400)]
    [ProducesResponseType(typeof(Pelrilia.Application.Common.Response.ApiResponse), 401)]
    [ProducesResponseType(typeof(Pelrilia.Application.Common.Response.ApiResponse), 500)]
    public Task<IActionResult> GetFailedJobsAsync([FromQuery] PaginationFilter pagination)
    {
        // This builds the same request as GetJobsByStateAsync with the state fixed. For example,
        // GET failed?PageNumber=2&PageSize=20 yields the same request as GET
        // state/Failed?PageNumber=2&PageSize=20, and only the success message differs.
        var request = new GetJobsByStateRequest
        {
            State = "Failed",
            PageNumber = pagination.PageNumber,
            PageSize = pagination.PageSize
        };
        return ExecuteTypedRequestAsync<GetJobsByStateRequest, JobListDto>(request, "Failed jobs retrieved successfully.");
    }

    [HttpGet("succeeded")]
    [MustHavePermission("View", "Hangfire")]
    [OpenApiOperation("Get succeeded jobs.", "")]
    [ProducesResponseType(typeof(Pelrilia.Application.Common.Response.ApiResponse<JobListDto>), 200)]
    [ProducesResponseType(typeof(Pelrilia.Application.Common.Response.ApiResponse), 400)]
    [ProducesResponseType(typeof(Pelrilia.Application.Common.Response.ApiResponse), 401)]
    [ProducesResponseType(typeof(Pelrilia.Application.Common.Response.ApiResponse), 500)]
    public Task<IActionResult> GetSucceededJobsAsync([FromQuery] PaginationFilter pagination)
    {
        // This follows the same pattern as the failed shortcut, with the state fixed to Succeeded.
        var request = new GetJobsByStateRequest
        {
            State = "Succeeded",
            PageNumber = pagination.PageNumber,
            PageSize = pagination.PageSize
        };
        return ExecuteTypedRequestAsync<GetJobsByStateRequest, JobListDto>(request, "Succeeded jobs retrieved successfully.");
    }

    [HttpGet("processing")]
    [MustHavePermission("View", "Hangfire")]
    [OpenApiOperation("Get currently processing (running) jobs.", "")]
    [ProducesResponseType(typeof(Pelrilia.Application.Common.Response.ApiResponse<JobListDto>), 200)]
    [ProducesResponseType(typeof(Pelrilia.Application.Common.Response.ApiResponse), 400)]
    [ProducesResponseType(typeof(Pelrilia.Application.Common.Response.ApiResponse), 401)]
    [ProducesResponseType(typeof(Pelrilia.Application.Common.Response.ApiResponse), 500)]
    public Task<IActionResult> GetProcessingJobsAsync([FromQuery] PaginationFilter pagination)
    {
        // This follows the same pattern again, with the state fixed to Processing, which the
        // operation text describes as running jobs.
        var request = new GetJobsByStateRequest
        {
            State = "Processing",
            PageNumber = pagination.PageNumber,
            PageSize = pagination.PageSize
        };
        return ExecuteTypedRequestAsync<GetJobsByStateRequest, JobListDto>(request, "Processing jobs retrieved successfully.");
    }

    [HttpGet("scheduled")]
    [MustHavePermission("View", "Hangfire")]
    [OpenApiOperation("Get scheduled jobs.", "")]
    [ProducesResponseType(typeof(Pelrilia.Application.Common.Response.ApiResponse<JobListDto>), 200)]
    [ProducesResponseType(typeof(Pelrilia.Application.Common.Response.ApiResponse), 400)]
    [ProducesResponseType(typeof(Pelrilia.Application.Common.Response.ApiResponse), 401)]
    [ProducesResponseType(typeof(Pelrilia.Application.Common.Response.ApiResponse), 500)]
    public Task<IActionResult> GetScheduledJobsAsync([FromQuery] PaginationFilter pagination)
    {
        // This follows the same pattern with the state fixed to Scheduled, and is the last of the
        // four literal state shortcuts.
        var request = new GetJobsByStateRequest
        {
            State = "Scheduled",
            PageNumber = pagination.PageNumber,
            PageSize = pagination.PageSize
        };
        return ExecuteTypedRequestAsync<GetJobsByStateRequest, JobListDto>(request, "Scheduled jobs retrieved successfully.");
    }

    [HttpGet("statistics")]
    [MustHavePermission("View", "Hangfire")]
    [OpenApiOperation("Get job statistics.", "")]
    [ProducesResponseType(typeof(Pelrilia.Application.Common.Response.ApiResponse<JobStatisticsDto>), 200)]
    [ProducesResponseType(typeof(Pelrilia.Application.Common.Response.ApiResponse), 401)]
    [ProducesResponseType(typeof(Pelrilia.Application.Common.Response.ApiResponse), 500)]
    public Task<IActionResult> GetJobStatisticsAsync()
    {
        // The statistics request carries no fields, so its type alone selects the operation. No
        // 400 response is declared for this endpoint.
        var request = new GetJobStatisticsRequest();
        return ExecuteTypedRequestAsync<GetJobStatisticsRequest, JobStatisticsDto>(request, "Job statistics retrieved successfully.");
    }

    /// <summary>
    /// Deletion needs the Delete permission rather than View, and the success payload is a bool
    /// rather than a DTO.
    /// </summary>
    [HttpDelete("{jobId}")]
    [MustHavePermission("Delete", "Hangfire")]
    [OpenApiOperation("Delete a job.", "")]
    [ProducesResponseType(typeof(Pelrilia.Application.Common.Response.ApiResponse<bool>), 200)]
    [ProducesResponseType(typeof(Pelrilia.Application.Common.Response.ApiResponse), 400)]
    [ProducesResponseType(typeof(Pelrilia.Application.Common.Response.ApiResponse), 401)]
    [ProducesResponseType(typeof(Pelrilia.Application.Common.Response.ApiResponse), 500)]
    public Task<IActionResult> DeleteJobAsync(string jobId)
    {
        var request = new DeleteJobRequest { JobId = jobId };
        return ExecuteTypedRequestAsync<DeleteJobRequest, bool>(request, "Job deleted successfully.");
    }

    /// <summary>
    /// Requeue is a POST with no body, because the job id in the route is its only input. It
    /// requires the Update permission.
    /// </summary>
    [HttpPost("{jobId}/requeue")]
    [MustHavePermission("Update", "Hangfire")]
    [OpenApiOperation("Requeue a failed job.", "")]
    [ProducesResponseType(typeof(Pelrilia.Application.Common.Response.ApiResponse<bool>), 200)]
    [ProducesResponseType(typeof(Pelrilia.Application.Common.Response.ApiResponse), 400)]
    [ProducesResponseType(typeof(Pelrilia.Application.Common.Response.ApiResponse), 401)]
    [ProducesResponseType(typeof(Pelrilia.Application.Common.Response.ApiResponse), 500)]
    public Task<IActionResult> RequeueJobAsync(string jobId)
    {
        var request = new RequeueJobRequest { JobId = jobId };
        return ExecuteTypedRequestAsync<RequeueJobRequest, bool>(request, "Job requeued successfully.");
    }

    /// <summary>
    /// The :guid constraint means a segment that is not a GUID does not match this route, so the
    /// method never receives a malformed Guid. The result is a paged JobListDto, built with the
    /// same page copying as the state routes.
    /// </summary>
    [HttpGet("sync-log/{syncLogId:guid}")]
    [MustHavePermission("View", "Hangfire")]
    [OpenApiOperation("Get job information by sync log ID.", "")]
    [ProducesResponseType(typeof(Pelrilia.Application.Common.Response.ApiResponse<JobListDto>), 200)]
    [ProducesResponseType(typeof(Pelrilia.Application.Common.Response.ApiResponse), 400)]
    [ProducesResponseType(typeof(Pelrilia.Application.Common.Response.ApiResponse), 401)]
    [ProducesResponseType(typeof(Pelrilia.Application.Common.Response.ApiResponse), 500)]
    public Task<IActionResult> GetJobsBySyncLogAsync(Guid syncLogId, [FromQuery] PaginationFilter pagination)
    {
        var request = new GetJobsBySyncLogRequest
        {
            SyncLogId = syncLogId,
            PageNumber = pagination.PageNumber,
            PageSize = pagination.PageSize
        };
        return ExecuteTypedRequestAsync<GetJobsBySyncLogRequest, JobListDto>(request, "Job information retrieved successfully.");
    }

    /// <summary>
    /// This is the only read endpoint in the class gated by the DocumentIntegrations View
    /// permission rather than the Hangfire one. A caller holding only the integration permission
    /// can therefore list these jobs.
    /// </summary>
    [HttpGet("integration/{integrationId:guid}")]
    [MustHavePermission("View", "DocumentIntegrations")]
    [OpenApiOperation("Get jobs for a document integration.", "")]
    [ProducesResponseType(typeof(Pelrilia.Application.Common.Response.ApiResponse<JobListDto>), 200)]
    [ProducesResponseType(typeof(Pelrilia.Application.Common.Response.ApiResponse), 400)]
    [ProducesResponseType(typeof(Pelrilia.Application.Common.Response.ApiResponse), 401)]
    [ProducesResponseType(typeof(Pelrilia.Application.Common.Response.ApiResponse), 500)]
    public Task<IActionResult> GetJobsByIntegrationAsync(Guid integrationId, [FromQuery] PaginationFilter pagination)
    {
        var request = new GetJobsByIntegrationRequest
        {
            IntegrationId = integrationId,
            PageNumber = pagination.PageNumber,
            PageSize = pagination.PageSize
        };
        return ExecuteTypedRequestAsync<GetJobsByIntegrationRequest, JobListDto>(request, "Jobs retrieved successfully.");
    }
}

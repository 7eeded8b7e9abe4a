/*
 * Exposes read-only GET endpoints over audit data: a filtered, paginated list of trails, one trail
 * by GUID, the lists of table names and audit types, and the caller's own logs. Each action only
 * forwards or builds a request object and passes it, with a fixed success message, to the typed
 * helper inherited from ObservabilityBaseController; the second generic argument names the data
 * the handler must return. No action in this class carries a MustHavePermission attribute or the
 * tenantidHeader attribute that the operator actions use.
 */
using Microsoft.AspNetCore.Mvc;
using Pelrilia.Application.Requests.Auditing;

namespace Pelrilia.Host.Controllers.Observability;

public class AuditController : ObservabilityBaseController
{
    [HttpGet("list")]
    [NSwag.Annotations.OpenApiOperation("Get audit trails with intelligent OldValues/NewValues handling.", "")]
    [ProducesResponseType(typeof(Application.Common.Response.ApiResponse<Application.Common.Models.PaginationResponse<Application.Auditing.AuditTrailDto>>), 200)]
    [ProducesResponseType(typeof(Application.Common.Response.ApiResponse), 401)]
    [ProducesResponseType(typeof(Application.Common.Response.ApiResponse), 500)]
    public Task<IActionResult> GetAuditTrails([FromQuery] GetAuditTrailsRequest request)
    {
        // The query-bound request is forwarded as bound, so every filter and paging value comes
        // straight from the query string; this action applies no defaults or validation of its
        // own.
        return ExecuteTypedRequestAsync<GetAuditTrailsRequest, Application.Common.Models.PaginationResponse<Application.Auditing.AuditTrailDto>>(request, "Audit trails retrieved successfully.");
    }

    /// <summary>
    /// The :guid constraint keeps a segment that does not parse as a GUID from reaching this
    /// action, which is also why the literal routes list, tables, types and my-logs never collide
    /// with it.
    /// </summary>
    [HttpGet("{id:guid}")]
    [NSwag.Annotations.OpenApiOperation("Get audit trail details by ID.", "")]
    [ProducesResponseType(typeof(Application.Common.Response.ApiResponse<Application.Auditing.AuditTrailDto>), 200)]
    [ProducesResponseType(typeof(Application.Common.Response.ApiResponse), 404)]
    [ProducesResponseType(typeof(Application.Common.Response.ApiResponse), 401)]
    [ProducesResponseType(typeof(Application.Common.Response.ApiResponse), 500)]
    public Task<IActionResult> GetAuditTrailDetails(Guid id)
    {
        return ExecuteTypedRequestAsync<GetAuditTrailDetailsRequest, Application.Auditing.AuditTrailDto>(new GetAuditTrailDetailsRequest(id), "Audit trail details retrieved successfully.");
    }

    [HttpGet("tables")]
    [NSwag.Annotations.OpenApiOperation("Get unique table names from audit trails.", "")]
    [ProducesResponseType(typeof(Application.Common.Response.ApiResponse<List<string>>), 200)]
    [ProducesResponseType(typeof(Application.Common.Response.ApiResponse), 401)]
    [ProducesResponseType(typeof(Application.Common.Response.ApiResponse), 500)]
    public Task<IActionResult> GetAuditTables()
    {
        return ExecuteTypedRequestAsync<GetAuditTablesRequest, List<string>>(new GetAuditTablesRequest(), "Audit tables retrieved successfully.");
    }

    [HttpGet("types")]
    [NSwag.Annotations.OpenApiOperation("Get unique audit types.", "")]
    [ProducesResponseType(typeof(Application.Common.Response.ApiResponse<List<string>>), 200)]
    [ProducesResponseType(typeof(Application.Common.Response.ApiResponse), 401)]
    [ProducesResponseType(typeof(Application.Common.Response.ApiResponse), 500)]
    public Task<IActionResult> GetAuditTypes()
    {
        return ExecuteTypedRequestAsync<GetAuditTypesRequest, List<string>>(new GetAuditTypesRequest(), "Audit types retrieved successfully.");
    }

    [HttpGet("my-logs")]
    [NSwag.Annotations.OpenApiOperation("Get the audit logs of the current user.", "")]
    [ProducesResponseType(typeof(Application.Common.Response.ApiResponse<List<Application.Auditing.AuditDto>>), 200)]
    [ProducesResponseType(typeof(Application.Common.Response.ApiResponse), 401)]
    public Task<IActionResult> GetMyAuditLogs()
    {
        // No user identifier is read from the route or query: the request is created with no
        // arguments, so whatever handles it has to work out the current user by other means.
        return ExecuteTypedRequestAsync<Application.Auditing.GetMyAuditLogsRequest, List<Application.Auditing.AuditDto>>(new Application.Auditing.GetMyAuditLogsRequest(), "Audit logs retrieved successfully.");
    }
}

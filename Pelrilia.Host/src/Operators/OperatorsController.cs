/*
 * Maps HTTP endpoints for operator records onto request objects: a paginated list, lookup by GUID,
 * a mobile and an admin dashboard, a dropdown, multipart create and update, delete, and activate
 * and deactivate. Every action carries the tenantidHeader attribute and a MustHavePermission check
 * on Operators whose first argument is View, Create, Update or Delete, and activation reuses
 * Update. No action touches data itself: reads go through ExecuteTypedRequestAsync with their
 * result type, creation through ExecuteCreateRequestAsync and the other commands through
 * ExecuteRequestAsync, all inherited from OperatorsBaseController and each given a fixed success
 * message.
 */
using Microsoft.AspNetCore.Mvc;
using Pelrilia.Application.Requests.Operators;
using Pelrilia.Infrastructure.Auth.Permissions;

namespace Pelrilia.Host.Controllers.Operators;

public class OperatorsController : OperatorsBaseController
{
    private readonly ILogger<OperatorsController> _logger;

    public OperatorsController(ILogger<OperatorsController> logger)
    {
        _logger = logger;
    }

    [Infrastructure.OpenApi.tenantidHeader]
    [HttpGet("list")]
    [MustHavePermission("View", "Operators")]
    [NSwag.Annotations.OpenApiOperation("Get a paginated list of operators.", "")]
    [ProducesResponseType(typeof(Application.Common.Response.ApiResponse<Application.Common.Models.PaginationResponse<Application.Dto.OperatorDto>>), 200)]
    [ProducesResponseType(typeof(Application.Common.Response.ApiResponse), 400)]
    [ProducesResponseType(typeof(Application.Common.Response.ApiResponse), 401)]
    [ProducesResponseType(typeof(Application.Common.Response.ApiResponse), 500)]
    public Task<IActionResult> GetListAsync([FromQuery] GetOperatorsRequest request)
    {
        // Paging and filter values bind from the query string into GetOperatorsRequest and are
        // forwarded unchanged, so any limits on page size or sort fields are up to the handler.
        return ExecuteTypedRequestAsync<GetOperatorsRequest, Application.Common.Models.PaginationResponse<Application.Dto.OperatorDto>>(request, "Operators retrieved successfully.");
    }

    /// <summary>
    /// Because of the :guid constraint, the literal routes list and dropdown are never taken as an
    /// id, and a value such as abc does not reach this action at all.
    /// </summary>
    [Infrastructure.OpenApi.tenantidHeader]
    [HttpGet("{id:guid}")]
    [MustHavePermission("View", "Operators")]
    [NSwag.Annotations.OpenApiOperation("Get operator details by ID.", "")]
    [ProducesResponseType(typeof(Application.Common.Response.ApiResponse<Application.Dto.OperatorDto>), 200)]
    [ProducesResponseType(typeof(Application.Common.Response.ApiResponse), 404)]
    [ProducesResponseType(typeof(Application.Common.Response.ApiResponse), 401)]
    [ProducesResponseType(typeof(Application.Common.Response.ApiResponse), 500)]
    public Task<IActionResult> GetByIdAsync(Guid id)
    {
        return ExecuteTypedRequestAsync<GetOperatorByIdRequest, Application.Dto.OperatorDto>(new GetOperatorByIdRequest(id), "Operator retrieved successfully.");
    }

    [Infrastructure.OpenApi.tenantidHeader]
    [HttpGet("{id:guid}/mobile/dashboard")]
    [MustHavePermission("View", "Operators")]
    [NSwag.Annotations.OpenApiOperation("Get mobile dashboard counts for an operator.", "")]
    [ProducesResponseType(typeof(Application.Common.Response.ApiResponse<Application.Dto.OperatorDashboardCountsDto>), 200)]
    [ProducesResponseType(typeof(Application.Common.Response.ApiResponse), 404)]
    [ProducesResponseType(typeof(Application.Common.Response.ApiResponse), 401)]
    [ProducesResponseType(typeof(Application.Common.Response.ApiResponse), 403)]
    [ProducesResponseType(typeof(Application.Common.Response.ApiResponse), 500)]
    public Task<IActionResult> GetMobileDashboardCountsAsync(Guid id, [FromQuery] string roleId)
    {
        // The route id becomes OperatorId and roleId is copied from the query string as given;
        // nothing in this action checks that it is present or well formed, so the request's
        // handler has to deal with a missing or unknown role.
        return ExecuteTypedRequestAsync<GetOperatorDashboardCountsRequest, Application.Dto.OperatorDashboardCountsDto>(
            new GetOperatorDashboardCountsRequest { OperatorId = id, RoleId = roleId }, "Mobile dashboard counts retrieved successfully.");
    }

    [Infrastructure.OpenApi.tenantidHeader]
    [HttpGet("{id:guid}/dashboard")]
    [MustHavePermission("View", "Operators")]
    [NSwag.Annotations.OpenApiOperation("Get operator admin web dashboard (KPIs, document integrations, recent documents/forms/occurrences).", "")]
    [ProducesResponseType(typeof(Application.Common.Response.ApiResponse<Application.Dto.OperatorAdminDashboardDto>), 200)]
    [ProducesResponseType(typeof(Application.Common.Response.ApiResponse), 401)]
    [ProducesResponseType(typeof(Application.Common.Response.ApiResponse), 403)]
    [ProducesResponseType(typeof(Application.Common.Response.ApiResponse), 500)]
    public Task<IActionResult> GetOperatorAdminDashboardAsync(Guid id)
    {
        // Unlike the mobile dashboard, only the operator id is passed, with no role, and no 404 is
        // declared, so the response for an unknown id depends on the handler.
        return ExecuteTypedRequestAsync<GetOperatorAdminDashboardRequest, Application.Dto.OperatorAdminDashboardDto>(
            new GetOperatorAdminDashboardRequest { OperatorId = id }, "Operator dashboard retrieved successfully.");
    }

    [Infrastructure.OpenApi.tenantidHeader]
    [HttpGet("dropdown")]
    [MustHavePermission("View", "Operators")]
    [NSwag.Annotations.OpenApiOperation("Get operators for dropdown/select (ID and Name only).", "")]
    [ProducesResponseType(typeof(Application.Common.Response.ApiResponse<List<Application.Dto.OperatorDropdownDto>>), 200)]
    [ProducesResponseType(typeof(Application.Common.Response.ApiResponse), 401)]
    [ProducesResponseType(typeof(Application.Common.Response.ApiResponse), 500)]
    public Task<IActionResult> GetDropdownAsync([FromQuery] bool? isActive = null)
    {
        // A missing isActive query value stays null and is passed on as null rather than being
        // turned into true or false, so the handler alone decides what an unset filter means.
        return ExecuteTypedRequestAsync<GetOperatorsDropdownRequest, List<Application.Dto.OperatorDropdownDto>>(
            new GetOperatorsDropdownRequest { IsActive = isActive }, "Operators dropdown retrieved successfully.");
    }

    /// <summary>
    /// [FromForm] together with Consumes multipart/form-data binds fields and the uploaded image
    /// files from a form post; a request with another content type, such as a JSON body, fails the
    /// Consumes constraint and is rejected with 415 before this action runs.
    /// </summary>
    [Infrastructure.OpenApi.tenantidHeader]
    [HttpPost("create")]
    [MustHavePermission("Create", "Operators")]
    [NSwag.Annotations.OpenApiOperation("Create a new operator with user picture, logo and background images.", "")]
    [Consumes("multipart/form-data")]
    [ProducesResponseType(typeof(Application.Common.Response.ApiResponse<Guid>), 201)]
    [ProducesResponseType(typeof(Application.Common.Response.ApiResponse), 400)]
    [ProducesResponseType(typeof(Application.Common.Response.ApiResponse), 401)]
    [ProducesResponseType(typeof(Application.Common.Response.ApiResponse), 500)]
    public Task<IActionResult> CreateAsync([FromForm] CreateOperatorRequest request)
    {
        // The create-specific helper is used here, matching the declared 201 carrying the new
        // operator's Guid, while the other commands in this class declare 200 and use
        // ExecuteRequestAsync.
        return ExecuteCreateRequestAsync(request, "Operator created successfully.");
    }

    [Infrastructure.OpenApi.tenantidHeader]
    [HttpPut("{id:guid}")]
    [MustHavePermission("Update", "Operators")]
    [NSwag.Annotations.OpenApiOperation("Update an operator with user picture, logo and background images.", "")]
    [Consumes("multipart/form-data")]
    [ProducesResponseType(typeof(Application.Common.Response.ApiResponse), 200)]
    [ProducesResponseType(typeof(Application.Common.Response.ApiResponse), 400)]
    [ProducesResponseType(typeof(Application.Common.Response.ApiResponse), 404)]
    [ProducesResponseType(typeof(Application.Common.Response.ApiResponse), 401)]
    [ProducesResponseType(typeof(Application.Common.Response.ApiResponse), 500)]
    public async Task<IActionResult> UpdateAsync(Guid id, [FromForm] UpdateOperatorRequest request)
    {
        // The route id overwrites any Id sent in the form, so the URL always decides which
        // operator is updated; for example a form Id of B posted to /{A} updates A. This has to
        // happen before dispatch, whereas the subscription-plan update rejects a mismatch instead.
        request.Id = id;
        return await ExecuteRequestAsync(request, "Operator updated successfully.");
    }

    [Infrastructure.OpenApi.tenantidHeader]
    [HttpDelete("{id:guid}")]
    [MustHavePermission("Delete", "Operators")]
    [NSwag.Annotations.OpenApiOperation("Delete an operator.", "")]
    [ProducesResponseType(typeof(Application.Common.Response.ApiResponse), 200)]
    [ProducesResponseType(typeof(Application.Common.Response.ApiResponse), 404)]
    [ProducesResponseType(typeof(Application.Common.Response.ApiResponse), 401)]
    [ProducesResponseType(typeof(Application.Common.Response.ApiResponse), 500)]
    public Task<IActionResult> DeleteAsync(Guid id)
    {
        // Built from the route id alone; no body is read, so the id is the only input the handler
        // gets.
        return ExecuteRequestAsync(new DeleteOperatorRequest(id), "Operator deleted successfully.");
    }

    /// <summary>
    /// Activation is a POST guarded by the Update permission rather than a separate one, and it
    /// takes only the route id, like delete.
    /// </summary>
    [Infrastructure.OpenApi.tenantidHeader]
    [HttpPost("{id:guid}/activate")]
    [MustHavePermission("Update", "Operators")]
    [ApiConventionMethod(typeof(BaseApiConvention), nameof(BaseApiConvention.Register))]
    [NSwag.Annotations.OpenApiOperation("Activate an operator.", "")]
    [ProducesResponseType(typeof(Application.Common.Response.ApiResponse), 200)]
    [ProducesResponseType(typeof(Application.Common.Response.ApiResponse), 404)]
    [ProducesResponseType(typeof(Application.Common.Response.ApiResponse), 401)]
    [ProducesResponseType(typeof(Application.Common.Response.ApiResponse), 500)]
    public Task<IActionResult> ActivateAsync(Guid id)
    {
        return ExecuteRequestAsync(new ActivateOperatorRequest(id), "Operator activated successfully.");
    }

    [Infrastructure.OpenApi.tenantidHeader]
    [HttpPost("{id:guid}/deactivate")]
    [MustHavePermission("Update", "Operators")]
    [ApiConventionMethod(typeof(BaseApiConvention), nameof(BaseApiConvention.Register))]
    [NSwag.Annotations.OpenApiOperation("Deactivate an operator.", "")]
    [ProducesResponseType(typeof(Application.Common.Response.ApiResponse), 200)]
    [ProducesResponseType(typeof(Application.Common.Response.ApiResponse), 404)]
    [ProducesResponseType(typeof(Application.Common.Response.ApiResponse), 401)]
    [ProducesResponseType(typeof(Application.Common.Response.ApiResponse), 500)]
    public Task<IActionResult> DeactivateAsync(Guid id)
    {
        // Mirrors activate: same Update permission, same route shape and the same untyped helper,
        // differing only in the request type sent.
        return ExecuteRequestAsync(new DeactivateOperatorRequest(id), "Operator deactivated successfully.");
    }
}

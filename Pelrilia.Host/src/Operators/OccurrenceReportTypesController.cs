/*
 * Serves operator endpoints for occurrence report types: a paginated list, an unpaged list of
 * active types, a lightweight dropdown, fetch by id, create, update, delete and an active-status
 * toggle. Each action wraps its input in a request object and hands it, with a success message, to
 * an inherited executor. Create and update are the only actions that do work first. They read the
 * injected current user to fill in a missing operator id, and update rejects a body whose Id
 * disagrees with the route before anything else runs.
 */
using Ardalis.Specification;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Pelrilia.Application.Common.Interfaces;
using Pelrilia.Application.Common.Response;
using Pelrilia.Application.Dto;
using Pelrilia.Application.Requests.Occurrence.OccurrenceReportTypes;
using Pelrilia.Infrastructure.Auth.Permissions;
using Pelrilia.Infrastructure.OpenApi;
using NSwag.Annotations;

namespace Pelrilia.Host.Controllers.Operators;

public class OccurrenceReportTypesController : OperatorsBaseController
{
    private readonly ILogger<OccurrenceReportTypesController> _logger;
    /// <summary>
    /// Read only by CreateAsync and UpdateAsync, to supply an operator id when the body leaves it
    /// empty.
    /// </summary>
    private readonly ICurrentUser _currentUser;

    public OccurrenceReportTypesController(
        ILogger<OccurrenceReportTypesController> logger,
        ICurrentUser currentUser)
    {
        _logger = logger;
        _currentUser = currentUser;
    }

    [HttpGet("list")]
    [MustHavePermission("View", "OccurrenceReportTypes")]
    [tenantidHeader]
    [OpenApiOperation("Get a paginated list of occurrence report types.", "")]
    [ProducesResponseType(typeof(ApiResponse<Pelrilia.Application.Common.Models.PaginationResponse<OccurrenceReportTypeDto>>), 200)]
    [ProducesResponseType(typeof(ApiResponse), 400)]
    [ProducesResponseType(typeof(ApiResponse), 401)]
    [ProducesResponseType(typeof(ApiResponse), 500)]
    public Task<IActionResult> GetListAsync([FromQuery] GetOccurrenceReportTypesRequest request)
    {
        return ExecuteTypedRequestAsync<GetOccurrenceReportTypesRequest, Pelrilia.Application.Common.Models.PaginationResponse<OccurrenceReportTypeDto>>(request, "Occurrence report types retrieved successfully.");
    }

    /// <summary>
    /// Takes no input and returns a plain List of full DTOs rather than a PaginationResponse, so
    /// every matching type comes back in one response.
    /// </summary>
    [HttpGet("active")]
    [MustHavePermission("View", "OccurrenceReportTypes")]
    [tenantidHeader]
    [OpenApiOperation("Get active occurrence report types only.", "")]
    [ProducesResponseType(typeof(ApiResponse<List<OccurrenceReportTypeDto>>), 200)]
    [ProducesResponseType(typeof(ApiResponse), 400)]
    [ProducesResponseType(typeof(ApiResponse), 401)]
    [ProducesResponseType(typeof(ApiResponse), 500)]
    public Task<IActionResult> GetActiveAsync()
    {
        return ExecuteTypedRequestAsync<GetActiveOccurrenceReportTypesRequest, List<OccurrenceReportTypeDto>>(new GetActiveOccurrenceReportTypesRequest(), "Active occurrence report types retrieved successfully.");
    }

    /// <summary>
    /// Unlike GetActiveAsync, this binds a request from the query string and returns the smaller
    /// dropdown DTO.
    /// </summary>
    [HttpGet("dropdown")]
    [MustHavePermission("View", "OccurrenceReportTypes")]
    [tenantidHeader]
    [OpenApiOperation("Get active occurrence report types for dropdown (ID and Name only, sorted by sort order).", "Returns lightweight dropdown data with ID and Name, filtered by operator and sorted by sort order.")]
    [ProducesResponseType(typeof(ApiResponse<List<OccurrenceReportTypeDropdownDto>>), 200)]
    [ProducesResponseType(typeof(ApiResponse), 400)]
    [ProducesResponseType(typeof(ApiResponse), 401)]
    [ProducesResponseType(typeof(ApiResponse), 500)]
    public Task<IActionResult> GetDropdownAsync([FromQuery] GetOccurrenceReportTypesDropdownRequest request)
    {
        return ExecuteTypedRequestAsync<GetOccurrenceReportTypesDropdownRequest, List<OccurrenceReportTypeDropdownDto>>(request, "Occurrence report types dropdown data retrieved successfully.");
    }

    [HttpGet("{id:guid}")]
    [MustHavePermission("View", "OccurrenceReportTypes")]
    [tenantidHeader]
    [OpenApiOperation("Get occurrence report type by ID.", "")]
    [ProducesResponseType(typeof(ApiResponse<OccurrenceReportTypeDto>), 200)]
    [ProducesResponseType(typeof(ApiResponse), 404)]
    [ProducesResponseType(typeof(ApiResponse), 401)]
    [ProducesResponseType(typeof(ApiResponse), 500)]
    public Task<IActionResult> GetByIdAsync(Guid id)
    {
        return ExecuteTypedRequestAsync<GetOccurrenceReportTypeByIdRequest, OccurrenceReportTypeDto>(new GetOccurrenceReportTypeByIdRequest(id), "Occurrence report type retrieved successfully.");
    }

    /// <summary>
    /// Unlike occurrence creation, report types arrive as a JSON body, so no file upload is
    /// involved.
    /// </summary>
    [HttpPost("create")]
    [MustHavePermission("Create", "OccurrenceReportTypes")]
    [tenantidHeader]
    [OpenApiOperation("Create a new occurrence report type.", "")]
    [ProducesResponseType(typeof(ApiResponse<Guid>), 201)]
    [ProducesResponseType(typeof(ApiResponse), 400)]
    [ProducesResponseType(typeof(ApiResponse), 401)]
    [ProducesResponseType(typeof(ApiResponse), 500)]
    public Task<IActionResult> CreateAsync([FromBody] CreateOccurrenceReportTypeRequest request)
    {
        // Set operator ID from current user if not provided
        if (request.OperatorId == Guid.Empty && !string.IsNullOrEmpty(_currentUser.GetOperatorId()))
        {
            // If the body omits OperatorId, it binds to Guid.Empty and is replaced by the current
            // user's operator id. A non-empty OperatorId from the body is kept. When the user has
            // no operator id, the value stays Guid.Empty and is passed on as is. A non-empty value
            // that is not a Guid makes Guid.Parse throw FormatException before the executor runs.
            request.OperatorId = Guid.Parse(_currentUser.GetOperatorId()!);
        }

        // The action is not async and returns the executor's task directly, with no awaiting or
        // post-processing.
        return ExecuteCreateRequestAsync(request, "Occurrence report type created successfully.");
    }

    [HttpPut("{id:guid}")]
    [MustHavePermission("Update", "OccurrenceReportTypes")]
    [tenantidHeader]
    [OpenApiOperation("Update an occurrence report type.", "")]
    [ProducesResponseType(typeof(ApiResponse), 200)]
    [ProducesResponseType(typeof(ApiResponse), 400)]
    [ProducesResponseType(typeof(ApiResponse), 404)]
    [ProducesResponseType(typeof(ApiResponse), 401)]
    [ProducesResponseType(typeof(ApiResponse), 500)]
    public async Task<IActionResult> UpdateAsync(Guid id, [FromBody] UpdateOccurrenceReportTypeRequest request)
    {
        // The body must repeat the route id. For example, route A with body Id B is answered with
        // a 400 built directly by the controller, bypassing the executor. This check comes before
        // the operator id fill, so a rejected request never touches the current user.
        if (id != request.Id)
        {
            return BadRequest("ID mismatch between route and request body.");
        }

        // Set operator ID from current user if not provided
        if (request.OperatorId == Guid.Empty && !string.IsNullOrEmpty(_currentUser.GetOperatorId()))
        {
            // Same fallback as CreateAsync: only a Guid.Empty OperatorId is replaced, and only
            // when the current user has a non-empty operator id.
            request.OperatorId = Guid.Parse(_currentUser.GetOperatorId()!);
        }

        return await ExecuteTypedRequestAsync<UpdateOccurrenceReportTypeRequest, Guid>(request, "Occurrence report type updated successfully.");
    }

    [HttpDelete("{id:guid}")]
    [MustHavePermission("Delete", "OccurrenceReportTypes")]
    [tenantidHeader]
    [OpenApiOperation("Delete an occurrence report type.", "")]
    [ProducesResponseType(typeof(ApiResponse), 200)]
    [ProducesResponseType(typeof(ApiResponse), 400)]
    [ProducesResponseType(typeof(ApiResponse), 404)]
    [ProducesResponseType(typeof(ApiResponse), 401)]
    [ProducesResponseType(typeof(ApiResponse), 500)]
    public Task<IActionResult> DeleteAsync(Guid id)
    {
        // Delete needs only the route id; the executor is typed to return a Guid even though the
        // documented 200 carries an untyped ApiResponse.
        return ExecuteTypedRequestAsync<DeleteOccurrenceReportTypeRequest, Guid>(new DeleteOccurrenceReportTypeRequest(id), "Occurrence report type deleted successfully.");
    }

    [HttpPost("{id:guid}/toggle-status")]
    [MustHavePermission("Update", "OccurrenceReportTypes")]
    [tenantidHeader]
    [OpenApiOperation("Toggle active status of an occurrence report type.", "")]
    [ProducesResponseType(typeof(ApiResponse), 200)]
    [ProducesResponseType(typeof(ApiResponse), 400)]
    [ProducesResponseType(typeof(ApiResponse), 404)]
    [ProducesResponseType(typeof(ApiResponse), 401)]
    [ProducesResponseType(typeof(ApiResponse), 500)]
    public Task<IActionResult> ToggleStatusAsync(Guid id)
    {
        // POST with no body; the route id alone identifies the report type, and the Update
        // permission gates the change.
        return ExecuteTypedRequestAsync<ToggleOccurrenceReportTypeStatusRequest, Guid>(new ToggleOccurrenceReportTypeStatusRequest(id), "Occurrence report type status toggled successfully.");
    }
}

/*
 * Serves occurrence categories in four read shapes (paged list, dropdown, tree and top-level
 * roots), plus fetch by id, create, update and delete. Each route is guarded by a View, Create,
 * Update or Delete permission on OccurrenceReportTypes. Each action wraps its input in a request
 * object and hands it, with a success message, to the base executors. The injected current user is
 * read only by create, to fill in the operator id when the body leaves it empty.
 */
using Microsoft.AspNetCore.Mvc;
using Pelrilia.Application.Common.Interfaces;
using Pelrilia.Application.Common.Models;
using Pelrilia.Application.Common.Response;
using Pelrilia.Application.Dto;
using Pelrilia.Application.Requests.Occurrence.OccurrenceCategories;
using Pelrilia.Infrastructure.Auth.Permissions;
using Pelrilia.Infrastructure.OpenApi;
using NSwag.Annotations;

namespace Pelrilia.Host.Controllers.Operators;

/// <summary>Occurrence categories, under the occurrence report types' permissions.</summary>
public class OccurrenceCategoriesController(ICurrentUser currentUser) : OperatorsBaseController
{
    [HttpGet("list")]
    [MustHavePermission("View", "OccurrenceReportTypes")]
    [tenantidHeader]
    [OpenApiOperation("Get a paginated list of occurrence categories.", "")]
    [ProducesResponseType(typeof(ApiResponse<PaginationResponse<OccurrenceCategoryDto>>), 200)]
    public Task<IActionResult> GetListAsync([FromQuery] GetOccurrenceCategoriesRequest request) =>
        ExecuteTypedRequestAsync<GetOccurrenceCategoriesRequest, PaginationResponse<OccurrenceCategoryDto>>(request, "Occurrence categories retrieved successfully.");

    /// <summary>
    /// Dropdown and root both return the slim dropdown DTO, and what sets them apart lies in the
    /// request type each one sends.
    /// </summary>
    [HttpGet("dropdown")]
    [MustHavePermission("View", "OccurrenceReportTypes")]
    [tenantidHeader]
    [OpenApiOperation("Get active occurrence categories for dropdown (ID and Name only).", "")]
    [ProducesResponseType(typeof(ApiResponse<List<OccurrenceCategoryDropdownDto>>), 200)]
    public Task<IActionResult> GetDropdownAsync([FromQuery] GetOccurrenceCategoriesDropdownRequest request) =>
        ExecuteTypedRequestAsync<GetOccurrenceCategoriesDropdownRequest, List<OccurrenceCategoryDropdownDto>>(request, "Occurrence categories dropdown data retrieved successfully.");

    /// <summary>
    /// The tree is declared as a list of tree DTOs, and the query fields bind into the tree request
    /// like the other reads.
    /// </summary>
    [HttpGet("tree")]
    [MustHavePermission("View", "OccurrenceReportTypes")]
    [tenantidHeader]
    [OpenApiOperation("Get occurrence categories as a tree.", "")]
    [ProducesResponseType(typeof(ApiResponse<List<OccurrenceCategoryTreeDto>>), 200)]
    public Task<IActionResult> GetTreeAsync([FromQuery] GetOccurrenceCategoryTreeRequest request) =>
        ExecuteTypedRequestAsync<GetOccurrenceCategoryTreeRequest, List<OccurrenceCategoryTreeDto>>(request, "Occurrence category tree retrieved successfully.");

    [HttpGet("root")]
    [MustHavePermission("View", "OccurrenceReportTypes")]
    [tenantidHeader]
    [OpenApiOperation("Get active top-level occurrence categories.", "")]
    [ProducesResponseType(typeof(ApiResponse<List<OccurrenceCategoryDropdownDto>>), 200)]
    public Task<IActionResult> GetRootAsync([FromQuery] GetRootOccurrenceCategoriesRequest request) =>
        ExecuteTypedRequestAsync<GetRootOccurrenceCategoriesRequest, List<OccurrenceCategoryDropdownDto>>(request, "Root occurrence categories retrieved successfully.");

    /// <summary>
    /// The id from the route is wrapped in a new request, so no body is read.
    /// </summary>
    [HttpGet("{id:guid}")]
    [MustHavePermission("View", "OccurrenceReportTypes")]
    [tenantidHeader]
    [OpenApiOperation("Get occurrence category by ID.", "")]
    [ProducesResponseType(typeof(ApiResponse<OccurrenceCategoryDto>), 200)]
    public Task<IActionResult> GetByIdAsync(Guid id) =>
        ExecuteTypedRequestAsync<GetOccurrenceCategoryByIdRequest, OccurrenceCategoryDto>(new GetOccurrenceCategoryByIdRequest(id), "Occurrence category retrieved successfully.");

    [HttpPost("create")]
    [MustHavePermission("Create", "OccurrenceReportTypes")]
    [tenantidHeader]
    [OpenApiOperation("Create a new occurrence category.", "")]
    [ProducesResponseType(typeof(ApiResponse<Guid>), 201)]
    public Task<IActionResult> CreateAsync([FromBody] CreateOccurrenceCategoryRequest request)
    {
        // The claim is used only when the body's OperatorId is Guid.Empty, so a non-empty id
        // supplied by the caller is kept as sent. An unauthenticated user yields a null claim,
        // which leaves the id empty.
        if (request.OperatorId == Guid.Empty && !string.IsNullOrEmpty(currentUser.GetOperatorId()))
        {
            // Guid.Parse throws FormatException if the claim is present but is not a GUID, so that
            // request fails before any executor runs.
            request.OperatorId = Guid.Parse(currentUser.GetOperatorId()!);
        }

        // Create goes through ExecuteCreateRequestAsync, which is declared to answer 201 with the
        // new Guid.
        return ExecuteCreateRequestAsync(request, "Occurrence category created successfully.");
    }

    [HttpPut("{id:guid}")]
    [MustHavePermission("Update", "OccurrenceReportTypes")]
    [tenantidHeader]
    [OpenApiOperation("Update an occurrence category.", "")]
    [ProducesResponseType(typeof(ApiResponse<Guid>), 200)]
    public async Task<IActionResult> UpdateAsync(Guid id, [FromBody] UpdateOccurrenceCategoryRequest request)
    {
        // A route id that differs from the body id returns 400 without calling the executor.
        if (id != request.Id)
        {
            return BadRequest("ID mismatch between route and request body.");
        }

        // Update and delete both declare a Guid result, unlike routes that return no data.
        return await ExecuteTypedRequestAsync<UpdateOccurrenceCategoryRequest, Guid>(request, "Occurrence category updated successfully.");
    }

    [HttpDelete("{id:guid}")]
    [MustHavePermission("Delete", "OccurrenceReportTypes")]
    [tenantidHeader]
    [OpenApiOperation("Delete an occurrence category.", "")]
    [ProducesResponseType(typeof(ApiResponse<Guid>), 200)]
    public Task<IActionResult> DeleteAsync(Guid id) =>
        ExecuteTypedRequestAsync<DeleteOccurrenceCategoryRequest, Guid>(new DeleteOccurrenceCategoryRequest(id), "Occurrence category deleted successfully.");
}

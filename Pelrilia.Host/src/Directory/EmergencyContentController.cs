/*
 * Maps emergency-content routes to request objects and passes each one, with its success message,
 * to the base controller's executors, which build the response. Reads need View and changes need
 * Create, Update or Delete on EmergencyContent. List, get-by-id and toggle use
 * ExecuteTypedRequestAsync with a declared result type. Create uses ExecuteCreateRequestAsync, and
 * update and delete use ExecuteRequestAsync with no typed payload.
 */
using Pelrilia.Application.Common.Models;
using Pelrilia.Application.Common.Response;
using Pelrilia.Application.Dto;
using Pelrilia.Application.Requests.Directory.EmergencyContent;

namespace Pelrilia.Host.Controllers.Directory;

/// <summary>
/// An operator's emergency texts, one per language; bodies are JSON.
/// </summary>
public class EmergencyContentController : DirectoryBaseController
{
    /// <summary>
    /// Paging and filter fields bind from the query string into the request, and the result is
    /// declared as a paged list of content DTOs.
    /// </summary>
    [HttpGet("list")]
    [MustHavePermission("View", "EmergencyContent")]
    [tenantidHeader]
    [OpenApiOperation("Get a paginated list of emergency content.", "")]
    [ProducesResponseType(typeof(ApiResponse<PaginationResponse<EmergencyContentDto>>), StatusCodes.Status200OK)]
    public Task<IActionResult> GetListAsync([FromQuery] GetEmergencyContentsRequest request) =>
        ExecuteTypedRequestAsync<GetEmergencyContentsRequest, PaginationResponse<EmergencyContentDto>>(request, "Emergency content retrieved successfully.");

    [HttpGet("{id:guid}")]
    [MustHavePermission("View", "EmergencyContent")]
    [tenantidHeader]
    [OpenApiOperation("Get emergency content by ID.", "")]
    [ProducesResponseType(typeof(ApiResponse<EmergencyContentDto>), StatusCodes.Status200OK)]
    public Task<IActionResult> GetByIdAsync(Guid id) =>
        ExecuteTypedRequestAsync<GetEmergencyContentByIdRequest, EmergencyContentDto>(new GetEmergencyContentByIdRequest(id), "Emergency content retrieved successfully.");

    [HttpPost("create")]
    [MustHavePermission("Create", "EmergencyContent")]
    [tenantidHeader]
    [OpenApiOperation("Create emergency content.", "")]
    [ProducesResponseType(typeof(ApiResponse<Guid>), StatusCodes.Status201Created)]
    public Task<IActionResult> CreateAsync(CreateEmergencyContentRequest request) =>
        ExecuteCreateRequestAsync(request, "Emergency content created successfully.");

    [HttpPut("{id:guid}")]
    [MustHavePermission("Update", "EmergencyContent")]
    [tenantidHeader]
    [OpenApiOperation("Update emergency content.", "")]
    [ProducesResponseType(typeof(ApiResponse), StatusCodes.Status200OK)]
    public async Task<IActionResult> UpdateAsync(Guid id, UpdateEmergencyContentRequest request)
    {
        // The route id and the body id must match: PUT /{A} with body Id B gets a 400, and the
        // request never reaches the executor.
        if (id != request.Id)
        {
            return BadRequest("ID mismatch between route and request body.");
        }

        return await ExecuteRequestAsync(request, "Emergency content updated successfully.");
    }

    /// <summary>
    /// Delete sends only the route id and declares a plain ApiResponse with no data.
    /// </summary>
    [HttpDelete("{id:guid}")]
    [MustHavePermission("Delete", "EmergencyContent")]
    [tenantidHeader]
    [OpenApiOperation("Delete emergency content.", "")]
    [ProducesResponseType(typeof(ApiResponse), StatusCodes.Status200OK)]
    public Task<IActionResult> DeleteAsync(Guid id) =>
        ExecuteRequestAsync(new DeleteEmergencyContentRequest(id), "Emergency content deleted successfully.");

    /// <summary>
    /// Nothing is read from the body, since the request carries only the id, and the response is
    /// declared as the content DTO rather than a Guid.
    /// </summary>
    [HttpPost("{id:guid}/toggle-active")]
    [MustHavePermission("Update", "EmergencyContent")]
    [tenantidHeader]
    [OpenApiOperation("Switch emergency content on or off.", "")]
    [ProducesResponseType(typeof(ApiResponse<EmergencyContentDto>), StatusCodes.Status200OK)]
    public Task<IActionResult> ToggleActiveAsync(Guid id) =>
        ExecuteTypedRequestAsync<ToggleEmergencyContentActiveRequest, EmergencyContentDto>(
            new ToggleEmergencyContentActiveRequest(id), "Emergency content status changed successfully.");
}

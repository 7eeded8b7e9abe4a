/*
 * Routes bulletin list, fetch, create, update, delete and enable toggling to request objects that
 * the base controller executes. Each route is guarded by a View, Create, Update or Delete
 * permission on Bulletins. Create and update bind with [FromForm] instead of from a JSON body.
 * Update, delete and toggle declare a Guid result, while create goes through
 * ExecuteCreateRequestAsync and declares 201.
 */
using Pelrilia.Application.Common.Models;
using Pelrilia.Application.Common.Response;
using Pelrilia.Application.Dto;
using Pelrilia.Application.Requests.Publication.Bulletins;

namespace Pelrilia.Host.Controllers.Publications;

/// <summary>
/// Bulletins are PDFs an operator publishes; create and update are multipart forms carrying the file.
/// </summary>
public class BulletinsController : PublicationsBaseController
{
    /// <summary>
    /// Paging and filter fields bind from the query string.
    /// </summary>
    [HttpGet("list")]
    [MustHavePermission("View", "Bulletins")]
    [tenantidHeader]
    [OpenApiOperation("Get a paginated list of bulletins.", "")]
    [ProducesResponseType(typeof(ApiResponse<PaginationResponse<BulletinDto>>), StatusCodes.Status200OK)]
    public Task<IActionResult> GetListAsync([FromQuery] GetBulletinsRequest request)
    {
        return ExecuteTypedRequestAsync<GetBulletinsRequest, PaginationResponse<BulletinDto>>(request, "Bulletins retrieved successfully.");
    }

    /// <summary>
    /// Fetch sends only the route id, and no body is read.
    /// </summary>
    [HttpGet("{id:guid}")]
    [MustHavePermission("View", "Bulletins")]
    [tenantidHeader]
    [OpenApiOperation("Get bulletin details by ID.", "")]
    [ProducesResponseType(typeof(ApiResponse<BulletinDto>), StatusCodes.Status200OK)]
    public Task<IActionResult> GetByIdAsync(Guid id)
    {
        return ExecuteTypedRequestAsync<GetBulletinByIdRequest, BulletinDto>(new GetBulletinByIdRequest(id), "Bulletin retrieved successfully.");
    }

    /// <summary>
    /// Because of Consumes, a request with any content type other than multipart/form-data is
    /// rejected with 415 before the action runs.
    /// </summary>
    [HttpPost("create")]
    [MustHavePermission("Create", "Bulletins")]
    [tenantidHeader]
    [OpenApiOperation("Create a bulletin from a PDF.", "")]
    [Consumes("multipart/form-data")]
    [ProducesResponseType(typeof(ApiResponse<Guid>), StatusCodes.Status201Created)]
    public Task<IActionResult> CreateAsync([FromForm] CreateBulletinRequest request)
    {
        return ExecuteCreateRequestAsync(request, "Bulletin created successfully.");
    }

    [HttpPut("{id:guid}")]
    [MustHavePermission("Update", "Bulletins")]
    [tenantidHeader]
    [OpenApiOperation("Update a bulletin; a new PDF replaces the old file.", "")]
    [Consumes("multipart/form-data")]
    [ProducesResponseType(typeof(ApiResponse<Guid>), StatusCodes.Status200OK)]
    public Task<IActionResult> UpdateAsync(Guid id, [FromForm] UpdateBulletinRequest request)
    {
        // The method is not async, so the 400 for a route and body id mismatch is wrapped in
        // Task.FromResult, and the executor is never called in that case.
        if (id != request.Id)
        {
            return Task.FromResult<IActionResult>(BadRequest("ID mismatch between route and request body."));
        }

        return ExecuteTypedRequestAsync<UpdateBulletinRequest, Guid>(request, "Bulletin updated successfully.");
    }

    /// <summary>
    /// Delete sends only the route id and declares the Guid as its result.
    /// </summary>
    [HttpDelete("{id:guid}")]
    [MustHavePermission("Delete", "Bulletins")]
    [tenantidHeader]
    [OpenApiOperation("Delete a bulletin and its file.", "")]
    [ProducesResponseType(typeof(ApiResponse<Guid>), StatusCodes.Status200OK)]
    public Task<IActionResult> DeleteAsync(Guid id)
    {
        return ExecuteTypedRequestAsync<DeleteBulletinRequest, Guid>(new DeleteBulletinRequest(id), "Bulletin deleted successfully.");
    }

    /// <summary>
    /// Only the id is sent, so the request has no body to say which state to set.
    /// </summary>
    [HttpPost("{id:guid}/toggle-enabled")]
    [MustHavePermission("Update", "Bulletins")]
    [tenantidHeader]
    [OpenApiOperation("Enable or disable a bulletin.", "")]
    [ProducesResponseType(typeof(ApiResponse<Guid>), StatusCodes.Status200OK)]
    public Task<IActionResult> ToggleEnabledAsync(Guid id)
    {
        return ExecuteTypedRequestAsync<ToggleBulletinEnabledRequest, Guid>(new ToggleBulletinEnabledRequest(id), "Bulletin status changed successfully.");
    }
}

/*
 * Exposes HTTP endpoints for listing, reading, creating, updating, deleting and toggling links.
 * Each endpoint checks a named permission and expects a tenant header, then hands a request object
 * and a success message to an executor from the base class. Reads go through the typed executor,
 * with the payload type as the second generic argument. Creation goes through the create executor,
 * and changes that return no payload go through the plain executor. Only the update action does
 * work of its own before delegating.
 */
using Pelrilia.Application.Common.Models;
using Pelrilia.Application.Common.Response;
using Pelrilia.Application.Dto;
using Pelrilia.Application.Requests.Directory.Links;
using Pelrilia.Infrastructure.Auth.Permissions;
using Pelrilia.Infrastructure.OpenApi;
using Microsoft.AspNetCore.Mvc;
using NSwag.Annotations;

namespace Pelrilia.Host.Controllers.Directory;

public class LinksController(ILogger<LinksController> logger) : DirectoryBaseController
{
    /// <summary>
    /// Query-string values bind onto GetLinksRequest, so paging and filter fields come from the
    /// URL, and the documented result is a paginated list of OperatorLinkDto.
    /// </summary>
    [HttpGet("list")]
    [MustHavePermission("View", "Links")]
    [tenantidHeader]
    [OpenApiOperation("Get a paginated list of links.", "")]
    [ProducesResponseType(typeof(ApiResponse<PaginationResponse<OperatorLinkDto>>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ApiResponse), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ApiResponse), StatusCodes.Status401Unauthorized)]
    [ProducesResponseType(typeof(ApiResponse), StatusCodes.Status500InternalServerError)]
    public Task<IActionResult> GetListAsync([FromQuery] GetLinksRequest request)
    {
        return ExecuteTypedRequestAsync<GetLinksRequest, PaginationResponse<OperatorLinkDto>>(request, "Links retrieved successfully.");
    }

    /// <summary>
    /// The guid constraint means a segment that is not a GUID does not match this route.
    /// </summary>
    [HttpGet("{id:guid}")]
    [MustHavePermission("View", "Links")]
    [tenantidHeader]
    [OpenApiOperation("Get link details by ID.", "")]
    [ProducesResponseType(typeof(ApiResponse<OperatorLinkDto>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ApiResponse), StatusCodes.Status404NotFound)]
    [ProducesResponseType(typeof(ApiResponse), StatusCodes.Status401Unauthorized)]
    [ProducesResponseType(typeof(ApiResponse), StatusCodes.Status500InternalServerError)]
    public Task<IActionResult> GetByIdAsync(Guid id)
    {
        // No body or query object is bound here, so the route id alone is wrapped in a new
        // GetLinkByIdRequest.
        return ExecuteTypedRequestAsync<GetLinkByIdRequest, OperatorLinkDto>(new GetLinkByIdRequest(id), "Link retrieved successfully.");
    }

    /// <summary>
    /// Category comes from the path and operatorId from the query string; for example, GET
    /// category/social?operatorId=X builds a request for operator X and category "social".
    /// </summary>
    [HttpGet("category/{category}")]
    [MustHavePermission("View", "Links")]
    [tenantidHeader]
    [OpenApiOperation("Get all links by category.", "")]
    [ProducesResponseType(typeof(ApiResponse<List<OperatorLinkDto>>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ApiResponse), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ApiResponse), StatusCodes.Status401Unauthorized)]
    [ProducesResponseType(typeof(ApiResponse), StatusCodes.Status500InternalServerError)]
    public Task<IActionResult> GetByCategoryAsync(string category, [FromQuery] Guid operatorId)
    {
        // The constructor takes operatorId first and then category, the reverse of this method's
        // parameter order, and the category text is echoed in the success message.
        return ExecuteTypedRequestAsync<GetLinksByCategoryRequest, List<OperatorLinkDto>>(
            new GetLinksByCategoryRequest(operatorId, category),
            $"Links of category '{category}' retrieved successfully.");
    }

    /// <summary>
    /// Binds from multipart form data rather than JSON, so clients must post a form; the documented
    /// success is 201 carrying the new link's Guid.
    /// </summary>
    [HttpPost("create")]
    [MustHavePermission("Create", "Links")]
    [tenantidHeader]
    [OpenApiOperation("Create a new link.", "")]
    [Consumes("multipart/form-data")]
    [ProducesResponseType(typeof(ApiResponse<Guid>), StatusCodes.Status201Created)]
    [ProducesResponseType(typeof(ApiResponse), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ApiResponse), StatusCodes.Status401Unauthorized)]
    [ProducesResponseType(typeof(ApiResponse), StatusCodes.Status500InternalServerError)]
    public Task<IActionResult> CreateAsync([FromForm] CreateLinkRequest request)
    {
        return ExecuteCreateRequestAsync(request, "Link created successfully.");
    }

    /// <summary>
    /// Update also binds from multipart form data and carries the link id twice, once in the route
    /// and once in the form.
    /// </summary>
    [HttpPut("{id:guid}")]
    [MustHavePermission("Update", "Links")]
    [tenantidHeader]
    [OpenApiOperation("Update a link.", "")]
    [Consumes("multipart/form-data")]
    [ProducesResponseType(typeof(ApiResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ApiResponse), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ApiResponse), StatusCodes.Status404NotFound)]
    [ProducesResponseType(typeof(ApiResponse), StatusCodes.Status401Unauthorized)]
    [ProducesResponseType(typeof(ApiResponse), StatusCodes.Status500InternalServerError)]
    public async Task<IActionResult> UpdateAsync(Guid id, [FromForm] UpdateLinkRequest request)
    {
        // The form's Id must equal the route id; for example, a route id A with a form Id B
        // returns 400 before any request runs, so the URL and the body cannot name different
        // links.
        if (id != request.Id)
        {
            return BadRequest("ID mismatch between route and request body.");
        }

        // Awaited because the method is async to allow the early BadRequest branch above.
        return await ExecuteRequestAsync(request, "Link updated successfully.");
    }

    [HttpDelete("{id:guid}")]
    [MustHavePermission("Delete", "Links")]
    [tenantidHeader]
    [OpenApiOperation("Delete a link.", "")]
    [ProducesResponseType(typeof(ApiResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ApiResponse), StatusCodes.Status404NotFound)]
    [ProducesResponseType(typeof(ApiResponse), StatusCodes.Status401Unauthorized)]
    [ProducesResponseType(typeof(ApiResponse), StatusCodes.Status500InternalServerError)]
    public Task<IActionResult> DeleteAsync(Guid id)
    {
        // Delete needs nothing but the route id, so no body is bound.
        return ExecuteRequestAsync(new DeleteLinkRequest(id), "Link deleted successfully.");
    }

    /// <summary>
    /// Activation and deactivation are POSTs to sub-paths of the link and are gated by the Update
    /// permission rather than a permission of their own.
    /// </summary>
    [HttpPost("{id:guid}/activate")]
    [MustHavePermission("Update", "Links")]
    [tenantidHeader]
    [OpenApiOperation("Activate a link.", "")]
    [ApiConventionMethod(typeof(BaseApiConvention), nameof(BaseApiConvention.Register))]
    [ProducesResponseType(typeof(ApiResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ApiResponse), StatusCodes.Status404NotFound)]
    [ProducesResponseType(typeof(ApiResponse), StatusCodes.Status401Unauthorized)]
    [ProducesResponseType(typeof(ApiResponse), StatusCodes.Status500InternalServerError)]
    public Task<IActionResult> ActivateAsync(Guid id)
    {
        return ExecuteRequestAsync(new ActivateLinkRequest(id), "Link activated successfully.");
    }

    [HttpPost("{id:guid}/deactivate")]
    [MustHavePermission("Update", "Links")]
    [tenantidHeader]
    [OpenApiOperation("Deactivate a link.", "")]
    [ApiConventionMethod(typeof(BaseApiConvention), nameof(BaseApiConvention.Register))]
    [ProducesResponseType(typeof(ApiResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ApiResponse), StatusCodes.Status404NotFound)]
    [ProducesResponseType(typeof(ApiResponse), StatusCodes.Status401Unauthorized)]
    [ProducesResponseType(typeof(ApiResponse), StatusCodes.Status500InternalServerError)]
    public Task<IActionResult> DeactivateAsync(Guid id)
    {
        // Mirrors ActivateAsync with DeactivateLinkRequest, sharing its permission and response
        // documentation.
        return ExecuteRequestAsync(new DeactivateLinkRequest(id), "Link deactivated successfully.");
    }
}

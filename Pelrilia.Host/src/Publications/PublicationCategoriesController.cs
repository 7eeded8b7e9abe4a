/*
 * Routes publication category list, fetch, dropdown, create, update and delete to request objects
 * that the base controller runs. Each route is guarded by a View, Create, Update or Delete
 * permission on PublicationCategories and carries the tenant header attribute. Update and delete
 * declare a Guid result, and create goes through ExecuteCreateRequestAsync, declared as 201.
 */
using Pelrilia.Application.Common.Models;
using Pelrilia.Application.Common.Response;
using Pelrilia.Application.Dto;
using Pelrilia.Application.Requests.Publication.PublicationCategories;

namespace Pelrilia.Host.Controllers.Publications;

/// <summary>
/// Categories of an operator's document integration; the list can carry each category's document
/// count for one role.
/// </summary>
public class PublicationCategoriesController : PublicationsBaseController
{
    /// <summary>
    /// Paging and filter fields bind from the query string, and the result is a paged list of
    /// category DTOs.
    /// </summary>
    [HttpGet("list")]
    [MustHavePermission("View", "PublicationCategories")]
    [tenantidHeader]
    [OpenApiOperation("Get a paginated list of publication categories.", "")]
    [ProducesResponseType(typeof(ApiResponse<PaginationResponse<PublicationCategoryDto>>), StatusCodes.Status200OK)]
    public Task<IActionResult> GetListAsync([FromQuery] GetPublicationCategoriesRequest request)
    {
        return ExecuteTypedRequestAsync<GetPublicationCategoriesRequest, PaginationResponse<PublicationCategoryDto>>(request, "Publication categories retrieved successfully.");
    }

    /// <summary>
    /// Fetch sends only the route id.
    /// </summary>
    [HttpGet("{id:guid}")]
    [MustHavePermission("View", "PublicationCategories")]
    [tenantidHeader]
    [OpenApiOperation("Get publication category details by ID.", "")]
    [ProducesResponseType(typeof(ApiResponse<PublicationCategoryDto>), StatusCodes.Status200OK)]
    public Task<IActionResult> GetByIdAsync(Guid id)
    {
        return ExecuteTypedRequestAsync<GetPublicationCategoryByIdRequest, PublicationCategoryDto>(new GetPublicationCategoryByIdRequest(id), "Publication category retrieved successfully.");
    }

    /// <summary>
    /// The dropdown returns the slim dropdown DTO as a plain list, not a paged one.
    /// </summary>
    [HttpGet("dropdown")]
    [MustHavePermission("View", "PublicationCategories")]
    [tenantidHeader]
    [OpenApiOperation("Get active publication categories for a dropdown.", "")]
    [ProducesResponseType(typeof(ApiResponse<List<PublicationCategoryDropdownDto>>), StatusCodes.Status200OK)]
    public Task<IActionResult> GetDropdownAsync([FromQuery] GetPublicationCategoriesDropdownRequest request)
    {
        return ExecuteTypedRequestAsync<GetPublicationCategoriesDropdownRequest, List<PublicationCategoryDropdownDto>>(request, "Publication categories retrieved successfully.");
    }

    /// <summary>
    /// The request binds from the body with no route id, and ExecuteCreateRequestAsync answers with
    /// the new Guid, declared as 201.
    /// </summary>
    [HttpPost("create")]
    [MustHavePermission("Create", "PublicationCategories")]
    [tenantidHeader]
    [OpenApiOperation("Create a publication category.", "")]
    [ProducesResponseType(typeof(ApiResponse<Guid>), StatusCodes.Status201Created)]
    public Task<IActionResult> CreateAsync(CreatePublicationCategoryRequest request)
    {
        return ExecuteCreateRequestAsync(request, "Publication category created successfully.");
    }

    [HttpPut("{id:guid}")]
    [MustHavePermission("Update", "PublicationCategories")]
    [tenantidHeader]
    [OpenApiOperation("Update a publication category.", "")]
    [ProducesResponseType(typeof(ApiResponse<Guid>), StatusCodes.Status200OK)]
    public Task<IActionResult> UpdateAsync(Guid id, UpdatePublicationCategoryRequest request)
    {
        // Mismatched route and body ids return 400 through Task.FromResult because the method is
        // not async, and the executor is not called.
        if (id != request.Id)
        {
            return Task.FromResult<IActionResult>(BadRequest("ID mismatch between route and request body."));
        }

        return ExecuteTypedRequestAsync<UpdatePublicationCategoryRequest, Guid>(request, "Publication category updated successfully.");
    }

    [HttpDelete("{id:guid}")]
    [MustHavePermission("Delete", "PublicationCategories")]
    [tenantidHeader]
    [OpenApiOperation("Delete a publication category.", "")]
    [ProducesResponseType(typeof(ApiResponse<Guid>), StatusCodes.Status200OK)]
    public Task<IActionResult> DeleteAsync(Guid id)
    {
        // Delete wraps the route id in a new request, so no body is read.
        return ExecuteTypedRequestAsync<DeletePublicationCategoryRequest, Guid>(new DeletePublicationCategoryRequest(id), "Publication category deleted successfully.");
    }
}

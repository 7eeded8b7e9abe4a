/*
 * Exposes occurrence operations over HTTP: listing, fetching by id, creating and updating from
 * multipart forms, deleting, submitting, archiving and unarchiving. Each action binds or builds a
 * request object and passes it, with a fixed success message, to an executor inherited from the
 * base controller. The only value the controller changes on the way is the update request's Id.
 * Every action declares a permission on the Occurrences resource and the tenant header attribute.
 * The response type attributes only document status codes and payload shapes for the generated API
 * description.
 */
using Ardalis.Specification;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Pelrilia.Application.Common.Response;
using Pelrilia.Application.Dto;
using Pelrilia.Application.Requests.Occurrence;
using Pelrilia.Infrastructure.Auth.Permissions;
using Pelrilia.Infrastructure.OpenApi;
using NSwag.Annotations;

namespace Pelrilia.Host.Controllers.Operators;

/// <summary>
/// Inherits ExecuteTypedRequestAsync and ExecuteCreateRequestAsync through OperatorsBaseController,
/// so every action here is a thin wrapper around one of those two calls.
/// </summary>
public class OccurrenceController : OperatorsBaseController
{
    private readonly ILogger<OccurrenceController> _logger;

    public OccurrenceController(ILogger<OccurrenceController> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// The request is bound from the query string, so filters such as isArchived arrive as query
    /// parameters. The executor is typed to return a PaginationResponse of OccurrenceDto rather
    /// than a bare list.
    /// </summary>
    [HttpGet("list")]
    [MustHavePermission("View", "Occurrences")]
    [tenantidHeader]
    [OpenApiOperation("Get a paginated list of occurrences.", "Supports optional query filter by archived state via `isArchived` (true | false).")]
    [ProducesResponseType(typeof(ApiResponse<Pelrilia.Application.Common.Models.PaginationResponse<OccurrenceDto>>), 200)]
    [ProducesResponseType(typeof(ApiResponse), 400)]
    [ProducesResponseType(typeof(ApiResponse), 401)]
    [ProducesResponseType(typeof(ApiResponse), 500)]
    public Task<IActionResult> GetListAsync([FromQuery] GetOccurrencesRequest request)
    {
        return ExecuteTypedRequestAsync<GetOccurrencesRequest, Pelrilia.Application.Common.Models.PaginationResponse<OccurrenceDto>>(request, "Occurrences retrieved successfully.");
    }

    /// <summary>
    /// The guid route constraint makes a segment that is not a Guid fail to match this route. A
    /// path such as "list" therefore never reaches this action with a bad id.
    /// </summary>
    [HttpGet("{id:guid}")]
    [MustHavePermission("View", "Occurrences")]
    [tenantidHeader]
    [OpenApiOperation("Get occurrence details by ID.", "")]
    [ProducesResponseType(typeof(ApiResponse<OccurrenceDto>), 200)]
    [ProducesResponseType(typeof(ApiResponse), 404)]
    [ProducesResponseType(typeof(ApiResponse), 401)]
    [ProducesResponseType(typeof(ApiResponse), 500)]
    public Task<IActionResult> GetByIdAsync(Guid id)
    {
        // The route id is the only input and is wrapped in a new GetOccurrenceByIdRequest; a 404
        // is documented for an id that resolves to nothing.
        return ExecuteTypedRequestAsync<GetOccurrenceByIdRequest, OccurrenceDto>(new GetOccurrenceByIdRequest(id), "Occurrence retrieved successfully.");
    }

    /// <summary>
    /// Files and images come in as multipart form data. For that reason the request is bound with
    /// FromForm, not from a JSON body.
    /// </summary>
    [HttpPost("create")]
    [MustHavePermission("Create", "Occurrences")]
    [tenantidHeader]
    [OpenApiOperation("Create a new occurrence with files and images.", "")]
    [Consumes("multipart/form-data")]
    [ProducesResponseType(typeof(ApiResponse<Guid>), 201)]
    [ProducesResponseType(typeof(ApiResponse), 400)]
    [ProducesResponseType(typeof(ApiResponse), 401)]
    [ProducesResponseType(typeof(ApiResponse), 409)]
    [ProducesResponseType(typeof(ApiResponse), 500)]
    public async Task<IActionResult> CreateAsync([FromForm] CreateOccurrenceRequest request)
    {
        // Uses the create-specific executor, matching the documented 201 with the new occurrence's
        // Guid instead of the 200 the other actions declare.
        return await ExecuteCreateRequestAsync(request, "Occurrence created successfully.");
    }

    [HttpPut("{id:guid}")]
    [MustHavePermission("Update", "Occurrences")]
    [tenantidHeader]
    [OpenApiOperation("Update an existing occurrence with files and images.", "")]
    [Consumes("multipart/form-data")]
    [ProducesResponseType(typeof(ApiResponse<Guid>), 200)]
    [ProducesResponseType(typeof(ApiResponse), 400)]
    [ProducesResponseType(typeof(ApiResponse), 401)]
    [ProducesResponseType(typeof(ApiResponse), 404)]
    [ProducesResponseType(typeof(ApiResponse), 409)]
    [ProducesResponseType(typeof(ApiResponse), 500)]
    public async Task<IActionResult> UpdateAsync(Guid id, [FromForm] UpdateOccurrenceRequest request)
    {
        // The route id overwrites any Id bound from the form, so a form Id of X sent to the route
        // for Y is processed as Y. This assignment must happen before the request is executed.
        request.Id = id;
        return await ExecuteTypedRequestAsync<UpdateOccurrenceRequest, Guid>(
            request, 
            "Occurrence updated successfully.");
    }

    [HttpDelete("{id:guid}")]
    [MustHavePermission("Delete", "Occurrences")]
    [tenantidHeader]
    [OpenApiOperation("Delete an occurrence.", "")]
    [ProducesResponseType(typeof(ApiResponse), 200)]
    [ProducesResponseType(typeof(ApiResponse), 404)]
    [ProducesResponseType(typeof(ApiResponse), 401)]
    [ProducesResponseType(typeof(ApiResponse), 500)]
    public Task<IActionResult> DeleteAsync(Guid id)
    {
        return ExecuteTypedRequestAsync<DeleteOccurrenceRequest, Guid>(new DeleteOccurrenceRequest(id), "Occurrence deleted successfully.");
    }

    /// <summary>
    /// Submitting changes an existing occurrence, so it is gated by the Update permission. It also
    /// applies the Register convention from BaseApiConvention alongside the explicit response
    /// types.
    /// </summary>
    [HttpPost("{id:guid}/submit")]
    [MustHavePermission("Update", "Occurrences")]
    [tenantidHeader]
    [OpenApiOperation("Submit an occurrence.", "")]
    [ApiConventionMethod(typeof(BaseApiConvention), nameof(BaseApiConvention.Register))]
    [ProducesResponseType(typeof(ApiResponse), 200)]
    [ProducesResponseType(typeof(ApiResponse), 404)]
    [ProducesResponseType(typeof(ApiResponse), 401)]
    [ProducesResponseType(typeof(ApiResponse), 500)]
    public Task<IActionResult> SubmitAsync(Guid id)
    {
        return ExecuteTypedRequestAsync<SubmitOccurrenceRequest, Guid>(new SubmitOccurrenceRequest(id), "Occurrence submitted successfully.");
    }

    /// <summary>
    /// Archive and unarchive are gated by the Create permission on Occurrences. The reporter-only
    /// rule in the description is not checked here, because the action only wraps the id; 403 is
    /// documented for that case.
    /// </summary>
    [HttpPost("{id:guid}/archive")]
    [MustHavePermission("Create", "Occurrences")]
    [tenantidHeader]
    [OpenApiOperation("Archive an occurrence.", "Only the user who reported the occurrence can archive it.")]
    [ProducesResponseType(typeof(ApiResponse<Guid>), 200)]
    [ProducesResponseType(typeof(ApiResponse), 404)]
    [ProducesResponseType(typeof(ApiResponse), 401)]
    [ProducesResponseType(typeof(ApiResponse), 403)]
    [ProducesResponseType(typeof(ApiResponse), 500)]
    public Task<IActionResult> ArchiveAsync(Guid id)
    {
        return ExecuteTypedRequestAsync<ArchiveOccurrenceRequest, Guid>(new ArchiveOccurrenceRequest(id), "Occurrence archived successfully.");
    }

    /// <summary>
    /// Mirrors ArchiveAsync exactly, with the same Create permission and an id-only request.
    /// </summary>
    [HttpPost("{id:guid}/unarchive")]
    [MustHavePermission("Create", "Occurrences")]
    [tenantidHeader]
    [OpenApiOperation("Unarchive an occurrence.", "Only the user who reported the occurrence can unarchive it.")]
    [ProducesResponseType(typeof(ApiResponse<Guid>), 200)]
    [ProducesResponseType(typeof(ApiResponse), 404)]
    [ProducesResponseType(typeof(ApiResponse), 401)]
    [ProducesResponseType(typeof(ApiResponse), 403)]
    [ProducesResponseType(typeof(ApiResponse), 500)]
    public Task<IActionResult> UnarchiveAsync(Guid id)
    {
        return ExecuteTypedRequestAsync<UnarchiveOccurrenceRequest, Guid>(new UnarchiveOccurrenceRequest(id), "Occurrence unarchived successfully.");
    }
}

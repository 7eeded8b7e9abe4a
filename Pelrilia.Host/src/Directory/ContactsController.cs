/*
 * Serves contact management: a paged list, a single contact by id, active lists by type,
 * emergency, quick-call and operator-owned contacts, plus create, update, delete, activate and
 * deactivate. Each action first checks a Contacts permission whose action and resource strings
 * match a catalogue entry. It then hands a request object to MediatR through the base helpers,
 * which wrap the result in an ApiResponse. Reads need View, creating needs Create, updating and
 * activation changes need Update, and deleting needs Delete.
 */
using Pelrilia.Application.Common.Models;
using Pelrilia.Application.Common.Response;
using Pelrilia.Application.Dto;
using Pelrilia.Application.Requests.Directory.Contacts;

namespace Pelrilia.Host.Controllers.Directory;

/// <summary>
/// Operator, quick-call and emergency contacts; the mobile reads take the operator id.
/// </summary>
public class ContactsController : DirectoryBaseController
{
    /// <summary>
    /// "View" and "Contacts" match PelriliaAction.View and PelriliaResource.Contacts, the View
    /// Contacts catalogue entry. Paging and filter values bind from the query string straight into
    /// the request.
    /// </summary>
    [HttpGet("list")]
    [MustHavePermission("View", "Contacts")]
    [tenantidHeader]
    [OpenApiOperation("Get a paginated list of contacts.", "")]
    [ProducesResponseType(typeof(ApiResponse<PaginationResponse<OperatorContactDto>>), StatusCodes.Status200OK)]
    public Task<IActionResult> GetListAsync([FromQuery] GetContactsRequest request) =>
        ExecuteTypedRequestAsync<GetContactsRequest, PaginationResponse<OperatorContactDto>>(request, "Contacts retrieved successfully.");

    /// <summary>
    /// The :guid constraint means a path segment that is not a Guid does not match this route at
    /// all.
    /// </summary>
    [HttpGet("{id:guid}")]
    [MustHavePermission("View", "Contacts")]
    [tenantidHeader]
    [OpenApiOperation("Get contact details by ID.", "")]
    [ProducesResponseType(typeof(ApiResponse<OperatorContactDto>), StatusCodes.Status200OK)]
    public Task<IActionResult> GetByIdAsync(Guid id) =>
        ExecuteTypedRequestAsync<GetContactByIdRequest, OperatorContactDto>(new GetContactByIdRequest(id), "Contact retrieved successfully.");

    /// <summary>
    /// The type string from the path goes into the request as given and is also echoed into the
    /// success message. The operator comes from the query.
    /// </summary>
    [HttpGet("type/{type}")]
    [MustHavePermission("View", "Contacts")]
    [tenantidHeader]
    [OpenApiOperation("Get an operator's active contacts of one type (Operator, Quick, Emergency).", "")]
    [ProducesResponseType(typeof(ApiResponse<List<OperatorContactDto>>), StatusCodes.Status200OK)]
    public Task<IActionResult> GetByTypeAsync(string type, [FromQuery] Guid operatorId) =>
        ExecuteTypedRequestAsync<GetContactsByTypeRequest, List<OperatorContactDto>>(
            new GetContactsByTypeRequest { OperatorId = operatorId, Type = type }, $"Contacts of type '{type}' retrieved successfully.");

    /// <summary>
    /// Emergency and quick-call bind their whole request object from the query, unlike the type
    /// route, which builds its request by hand.
    /// </summary>
    [HttpGet("emergency")]
    [MustHavePermission("View", "Contacts")]
    [tenantidHeader]
    [OpenApiOperation("Get an operator's active emergency contacts.", "")]
    [ProducesResponseType(typeof(ApiResponse<List<OperatorContactDto>>), StatusCodes.Status200OK)]
    public Task<IActionResult> GetEmergencyAsync([FromQuery] GetEmergencyContactsRequest request) =>
        ExecuteTypedRequestAsync<GetEmergencyContactsRequest, List<OperatorContactDto>>(request, "Emergency contacts retrieved successfully.");

    [HttpGet("quick-call")]
    [MustHavePermission("View", "Contacts")]
    [tenantidHeader]
    [OpenApiOperation("Get an operator's active quick-call contacts.", "")]
    [ProducesResponseType(typeof(ApiResponse<List<OperatorContactDto>>), StatusCodes.Status200OK)]
    public Task<IActionResult> GetQuickCallAsync([FromQuery] GetQuickCallContactsRequest request) =>
        ExecuteTypedRequestAsync<GetQuickCallContactsRequest, List<OperatorContactDto>>(request, "Quick-call contacts retrieved successfully.");

    /// <summary>
    /// Here the operator id comes from the path rather than the query.
    /// </summary>
    [HttpGet("operator/{operatorId:guid}")]
    [MustHavePermission("View", "Contacts")]
    [tenantidHeader]
    [OpenApiOperation("Get an operator's own contacts (type Operator).", "")]
    [ProducesResponseType(typeof(ApiResponse<List<OperatorContactDto>>), StatusCodes.Status200OK)]
    public Task<IActionResult> GetOperatorContactsAsync(Guid operatorId) =>
        ExecuteTypedRequestAsync<GetOperatorContactsRequest, List<OperatorContactDto>>(
            new GetOperatorContactsRequest { OperatorId = operatorId }, "Operator contacts retrieved successfully.");

    /// <summary>
    /// Binds the request from a multipart form and answers 201 with the new contact's id.
    /// </summary>
    [HttpPost("create")]
    [MustHavePermission("Create", "Contacts")]
    [tenantidHeader]
    [OpenApiOperation("Create a new contact.", "")]
    [Consumes("multipart/form-data")]
    [ProducesResponseType(typeof(ApiResponse<Guid>), StatusCodes.Status201Created)]
    public Task<IActionResult> CreateAsync([FromForm] CreateContactRequest request) =>
        ExecuteCreateRequestAsync(request, "Contact created successfully.");

    /// <summary>
    /// Checks the path id against the form id before anything is sent, so a body cannot redirect
    /// the update to another contact.
    /// </summary>
    [HttpPut("{id:guid}")]
    [MustHavePermission("Update", "Contacts")]
    [tenantidHeader]
    [OpenApiOperation("Update a contact.", "")]
    [Consumes("multipart/form-data")]
    [ProducesResponseType(typeof(ApiResponse), StatusCodes.Status200OK)]
    public async Task<IActionResult> UpdateAsync(Guid id, [FromForm] UpdateContactRequest request)
    {
        if (id != request.Id)
        {
            // This 400 carries a plain string, not an ApiResponse like the other answers.
            return BadRequest("ID mismatch between route and request body.");
        }

        return await ExecuteRequestAsync(request, "Contact updated successfully.");
    }

    /// <summary>
    /// Delete, activate and deactivate build their requests from the path id alone.
    /// </summary>
    [HttpDelete("{id:guid}")]
    [MustHavePermission("Delete", "Contacts")]
    [tenantidHeader]
    [OpenApiOperation("Delete a contact.", "")]
    [ProducesResponseType(typeof(ApiResponse), StatusCodes.Status200OK)]
    public Task<IActionResult> DeleteAsync(Guid id) =>
        ExecuteRequestAsync(new DeleteContactRequest { Id = id }, "Contact deleted successfully.");

    /// <summary>
    /// Activation and deactivation require the Update permission; there is no separate permission
    /// for them.
    /// </summary>
    [HttpPost("{id:guid}/activate")]
    [MustHavePermission("Update", "Contacts")]
    [tenantidHeader]
    [OpenApiOperation("Activate a contact.", "")]
    [ProducesResponseType(typeof(ApiResponse), StatusCodes.Status200OK)]
    public Task<IActionResult> ActivateAsync(Guid id) =>
        ExecuteRequestAsync(new ActivateContactRequest(id), "Contact activated successfully.");

    /// <summary>
    /// Built with an object initializer, whereas activation uses a positional constructor. Both
    /// requests carry only the id.
    /// </summary>
    [HttpPost("{id:guid}/deactivate")]
    [MustHavePermission("Update", "Contacts")]
    [tenantidHeader]
    [OpenApiOperation("Deactivate a contact.", "")]
    [ProducesResponseType(typeof(ApiResponse), StatusCodes.Status200OK)]
    public Task<IActionResult> DeactivateAsync(Guid id) =>
        ExecuteRequestAsync(new DeactivateContactRequest { Id = id }, "Contact deactivated successfully.");
}

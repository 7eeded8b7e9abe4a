/*
 * Maps HTTP endpoints for subscription plans onto request objects: a dropdown, a paginated list,
 * lookup by GUID, create, update and delete, each behind a MustHavePermission check on
 * SubscriptionPlans with View, Create, Update or Delete. Unlike the operator actions, none carries
 * the tenantidHeader attribute, and create and update have no [FromForm] or Consumes settings, so
 * their requests use the default binding source rather than multipart form data. Each action
 * passes its request and a success message to a helper inherited from OperatorsBaseController;
 * only UpdateAsync checks anything itself.
 */
using Microsoft.AspNetCore.Mvc;
using Pelrilia.Application.Requests.SubscriptionPlans;
using Pelrilia.Infrastructure.Auth.Permissions;

namespace Pelrilia.Host.Controllers.Operators;

public class SubscriptionPlansController : OperatorsBaseController
{
    private readonly ILogger<SubscriptionPlansController> _logger;

    public SubscriptionPlansController(ILogger<SubscriptionPlansController> logger)
    {
        _logger = logger;
    }

    [HttpGet("dropdown")]
    [MustHavePermission("View", "SubscriptionPlans")]
    [NSwag.Annotations.OpenApiOperation("Get subscription plans for dropdown/select (ID and Name only).", "")]
    [ProducesResponseType(typeof(Application.Common.Response.ApiResponse<List<Application.Dto.SubscriptionPlanDropdownDto>>), 200)]
    [ProducesResponseType(typeof(Application.Common.Response.ApiResponse), 401)]
    [ProducesResponseType(typeof(Application.Common.Response.ApiResponse), 500)]
    public Task<IActionResult> GetDropdownAsync()
    {
        // The request takes no inputs at all, unlike the operators dropdown, which forwards an
        // optional isActive filter.
        return ExecuteTypedRequestAsync<GetSubscriptionPlansDropdownRequest, List<Application.Dto.SubscriptionPlanDropdownDto>>(new GetSubscriptionPlansDropdownRequest(), "Subscription plans dropdown retrieved successfully.");
    }

    [HttpGet("list")]
    [MustHavePermission("View", "SubscriptionPlans")]
    [NSwag.Annotations.OpenApiOperation("Get a paginated list of subscription plans.", "")]
    [ProducesResponseType(typeof(Application.Common.Response.ApiResponse<Application.Common.Models.PaginationResponse<Application.Dto.SubscriptionPlanDto>>), 200)]
    [ProducesResponseType(typeof(Application.Common.Response.ApiResponse), 400)]
    [ProducesResponseType(typeof(Application.Common.Response.ApiResponse), 401)]
    [ProducesResponseType(typeof(Application.Common.Response.ApiResponse), 500)]
    public Task<IActionResult> GetListAsync([FromQuery] GetSubscriptionPlansRequest request)
    {
        // Query-string values bind into GetSubscriptionPlansRequest and are forwarded as bound,
        // with no paging defaults applied here.
        return ExecuteTypedRequestAsync<GetSubscriptionPlansRequest, Application.Common.Models.PaginationResponse<Application.Dto.SubscriptionPlanDto>>(request, "Subscription plans retrieved successfully.");
    }

    /// <summary>
    /// The :guid constraint keeps the literal routes dropdown and list from being taken as an id.
    /// </summary>
    [HttpGet("{id:guid}")]
    [MustHavePermission("View", "SubscriptionPlans")]
    [NSwag.Annotations.OpenApiOperation("Get subscription plan details by ID.", "")]
    [ProducesResponseType(typeof(Application.Common.Response.ApiResponse<Application.Dto.SubscriptionPlanDto>), 200)]
    [ProducesResponseType(typeof(Application.Common.Response.ApiResponse), 404)]
    [ProducesResponseType(typeof(Application.Common.Response.ApiResponse), 401)]
    [ProducesResponseType(typeof(Application.Common.Response.ApiResponse), 500)]
    public Task<IActionResult> GetByIdAsync(Guid id)
    {
        return ExecuteTypedRequestAsync<GetSubscriptionPlanByIdRequest, Application.Dto.SubscriptionPlanDto>(new GetSubscriptionPlanByIdRequest(id), "Subscription plan retrieved successfully.");
    }

    [HttpPost("create")]
    [MustHavePermission("Create", "SubscriptionPlans")]
    [NSwag.Annotations.OpenApiOperation("Create a new subscription plan.", "")]
    [ProducesResponseType(typeof(Application.Common.Response.ApiResponse<Guid>), 201)]
    [ProducesResponseType(typeof(Application.Common.Response.ApiResponse), 400)]
    [ProducesResponseType(typeof(Application.Common.Response.ApiResponse), 401)]
    [ProducesResponseType(typeof(Application.Common.Response.ApiResponse), 500)]
    public Task<IActionResult> CreateAsync(CreateSubscriptionPlanRequest request)
    {
        // Declared as 201 with the new plan's Guid, matching the create-specific helper, as for
        // operators.
        return ExecuteCreateRequestAsync(request, "Subscription plan created successfully.");
    }

    [HttpPut("{id:guid}")]
    [MustHavePermission("Update", "SubscriptionPlans")]
    [NSwag.Annotations.OpenApiOperation("Update a subscription plan.", "")]
    [ProducesResponseType(typeof(Application.Common.Response.ApiResponse), 200)]
    [ProducesResponseType(typeof(Application.Common.Response.ApiResponse), 400)]
    [ProducesResponseType(typeof(Application.Common.Response.ApiResponse), 404)]
    [ProducesResponseType(typeof(Application.Common.Response.ApiResponse), 401)]
    [ProducesResponseType(typeof(Application.Common.Response.ApiResponse), 500)]
    public async Task<IActionResult> UpdateAsync(Guid id, UpdateSubscriptionPlanRequest request)
    {
        // The id appears in both the route and the body, and the two must match: a PUT to /{A}
        // with a body Id of B stops here with 400, while A with A goes on. Only the body's request
        // object is forwarded, so without this check the URL would be ignored and the plan named
        // in the body would be updated.
        if (id != request.Id)
        {
            // BadRequest with a string returns that message directly as the 400 body; it is
            // produced here, not through the inherited helper, and no request is dispatched.
            return BadRequest("ID mismatch between route and request body.");
        }

        return await ExecuteRequestAsync(request, "Subscription plan updated successfully.");
    }

    [HttpDelete("{id:guid}")]
    [MustHavePermission("Delete", "SubscriptionPlans")]
    [NSwag.Annotations.OpenApiOperation("Delete a subscription plan.", "")]
    [ProducesResponseType(typeof(Application.Common.Response.ApiResponse), 200)]
    [ProducesResponseType(typeof(Application.Common.Response.ApiResponse), 404)]
    [ProducesResponseType(typeof(Application.Common.Response.ApiResponse), 409)]
    [ProducesResponseType(typeof(Application.Common.Response.ApiResponse), 401)]
    [ProducesResponseType(typeof(Application.Common.Response.ApiResponse), 500)]
    public Task<IActionResult> DeleteAsync(Guid id)
    {
        // 409 is declared only on this delete among the controllers shown, so a conflict result,
        // if the handler returns one, is documented for plans but not for operators.
        return ExecuteRequestAsync(new DeleteSubscriptionPlanRequest(id), "Subscription plan deleted successfully.");
    }
}

/*
 * Tenant administration endpoints that dispatch requests through the base class Mediator and
 * return the handler's result unchanged. Activate and deactivate wrap the route id in a new
 * request object. Create and upgrade send the bound body instead, and upgrade does so only after
 * checking the body's tenantid against the route.
 */
namespace Pelrilia.Host.Controllers.Users;

public class TenantsController : UsersBaseController
{
    [HttpGet("list")]
    [MustHavePermission(Action.View, Resource.Tenants)]
    [OpenApiOperation("Get a list of all tenants.", "")]
    public Task<List<TenantDto>> GetListAsync() =>
        Mediator.Send(new GetAllTenantsRequest());

    [HttpGet("{id}")]
    [MustHavePermission(Action.View, Resource.Tenants)]
    [OpenApiOperation("Get tenant details.", "")]
    public Task<TenantDto> GetAsync(string id) =>
        Mediator.Send(new GetTenantRequest(id));

    [HttpPost("create")]
    [MustHavePermission(Action.Create, Resource.Tenants)]
    [OpenApiOperation("Create a new tenant.", "")]
    public Task<string> CreateAsync(CreateTenantRequest request) =>
        Mediator.Send(request);

    [HttpPost("{id}/activate")]
    [MustHavePermission(Action.Update, Resource.Tenants)]
    [OpenApiOperation("Activate a tenant.", "")]
    [ApiConventionMethod(typeof(BaseApiConvention), nameof(BaseApiConvention.Register))]
    public Task<string> ActivateAsync(string id) => Mediator.Send(new ActivateTenantRequest(id));

    [HttpPost("{id}/deactivate")]
    [MustHavePermission(Action.Update, Resource.Tenants)]
    [OpenApiOperation("Deactivate a tenant.", "")]
    [ApiConventionMethod(typeof(BaseApiConvention), nameof(BaseApiConvention.Register))]
    public Task<string> DeactivateAsync(string id) => Mediator.Send(new DeactivateTenantRequest(id));

    /// <summary>
    /// This action is gated on its own UpgradeSubscription action rather than Update, unlike
    /// activate and deactivate.
    /// </summary>
    [HttpPost("{id}/upgrade")]
    [MustHavePermission(Action.UpgradeSubscription, Resource.Tenants)]
    [OpenApiOperation("Upgrade a tenant's subscription.", "")]
    [ApiConventionMethod(typeof(BaseApiConvention), nameof(BaseApiConvention.Register))]
    public async Task<IActionResult> UpgradeSubscriptionAsync(string id, UpgradeSubscriptionRequest request)
    {
        // The comparison is ordinal and case-sensitive, so any difference in the id string, even
        // letter case, returns 400 before the mediator is reached.
        if (id != request.tenantid)
        {
            return BadRequest("ID mismatch between route and request body.");
        }

        // The whole body is sent, so the handler sees request.tenantid, which here equals the
        // route id.
        string result = await Mediator.Send(request);

        return Ok(result, "Tenant subscription upgraded successfully.");
    }
}

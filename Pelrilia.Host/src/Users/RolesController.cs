/*
 * Exposes role management over HTTP. Every action passes its route id, query filters or body to
 * the injected IRoleService and returns the service's result. That covers reads, permission edits,
 * create-or-update, delete, default marking and document mappings. The only check made here is the
 * route-versus-body id comparison in the permission update.
 */
namespace Pelrilia.Host.Controllers.Users;

public class RolesController : UsersBaseController
{
    /// <summary>
    /// This is the controller's only dependency, and every action delegates to it.
    /// </summary>
    private readonly IRoleService _roleService;

    public RolesController(IRoleService roleService) => _roleService = roleService;

    /// <summary>
    /// The role, operatorId and operatorScopedOnly values are forwarded as given, and this action
    /// applies none of the filter combinations itself. Under ASP.NET Core routing precedence the
    /// literal "all" segment wins over "{id}" below, so a role whose id is "all" can't be read
    /// through GetByIdAsync.
    /// </summary>
    [HttpGet("all")]
    [MustHavePermission(Action.View, Resource.Roles)]
    [OpenApiOperation(
        "Get a list of all roles. When operatorId is set, only operator-scoped custom roles for that operator are returned (not global Admin/Operator). Without operatorId, optional role=Admin or role=Operator filters system roles; role=Operator also includes all operator-scoped roles. When operatorScopedOnly=true, only roles with an OperatorId (custom operator roles) are returned—e.g. excludes global Admin and Operator.",
        "")]
    public Task<List<RoleDto>> GetListAsync(
        [FromQuery] string? role,
        [FromQuery] Guid? operatorId,
        [FromQuery] bool operatorScopedOnly = false,
        CancellationToken cancellationToken = default) =>
        _roleService.GetListAsync(role, operatorId, operatorScopedOnly, cancellationToken);

    [HttpGet("{id}")]
    [MustHavePermission(Action.View, Resource.Roles)]
    [OpenApiOperation("Get role details.", "")]
    public Task<RoleDto> GetByIdAsync(string id) => _roleService.GetByIdAsync(id);

    /// <summary>
    /// This is the same lookup as GetByIdAsync but including permissions. It is gated on the
    /// RoleClaims resource instead of Roles, and it passes the cancellation token through.
    /// </summary>
    [HttpGet("{id}/permissions")]
    [MustHavePermission(Action.View, Resource.RoleClaims)]
    [OpenApiOperation("Get role details with its permissions.", "")]
    public Task<RoleDto> GetByIdWithPermissionsAsync(string id, CancellationToken cancellationToken)
        => _roleService.GetByIdWithPermissionsAsync(id, cancellationToken);

    [HttpPut("{id}/permissions")]
    [MustHavePermission(Action.Update, Resource.RoleClaims)]
    [OpenApiOperation("Update a role's permissions.", "")]
    public async Task<IActionResult> UpdatePermissionsAsync(string id, UpdateRolePermissionsRequest request, CancellationToken cancellationToken)
    {
        // C# string equality is ordinal and case-sensitive, so route "abc" with body RoleId "ABC"
        // returns 400 and the service is never called.
        if (id != request.RoleId)
        {
            return BadRequest("ID mismatch between route and request body.");
        }

        // The service's string result goes out through the two-argument Ok together with the
        // success message.
        string result = await _roleService.UpdatePermissionsAsync(request, cancellationToken);
        return Ok(result, "Role permissions updated successfully.");
    }

    /// <summary>
    /// Create and update share this one endpoint; which one happens is left to the service, not
    /// chosen by the route.
    /// </summary>
    [HttpPost("register")]
    [MustHavePermission(Action.Create, Resource.Roles)]
    [OpenApiOperation("Create or update a role.", "")]
    public Task<string> RegisterRoleAsync(CreateOrUpdateRoleRequest request)
        => _roleService.CreateOrUpdateAsync(request);

    [HttpDelete("{id}")]
    [MustHavePermission(Action.Delete, Resource.Roles)]
    [OpenApiOperation("Delete a role.", "")]
    public Task<string> DeleteAsync(string id)
        => _roleService.DeleteAsync(id);

    [HttpPut("{id}/default")]
    [MustHavePermission(Action.Update, Resource.Roles)]
    [OpenApiOperation("Mark an operator-scoped role as default for its operator.", "")]
    public Task<string> SetDefaultAsync(string id, CancellationToken cancellationToken)
        => _roleService.SetDefaultAsync(id, cancellationToken);

    [HttpGet("{id}/documents")]
    [MustHavePermission(Action.View, Resource.Roles)]
    [OpenApiOperation("Get synced document IDs mapped to an operator-scoped role.", "")]
    public Task<List<Guid>> GetRoleDocumentsAsync(string id, CancellationToken cancellationToken)
        => _roleService.GetRoleDocumentIdsAsync(id, cancellationToken);

    [HttpPost("{id}/documents")]
    [MustHavePermission(Action.Update, Resource.Roles)]
    [OpenApiOperation("Map synced documents to a role (idempotent; skips duplicates).", "")]
    public Task<int> AssignRoleDocumentsAsync(
        string id,
        [FromBody] RoleDocumentIdsRequest request,
        CancellationToken cancellationToken)
        => _roleService.AssignDocumentsAsync(id, request.DocumentIds, cancellationToken);

    /// <summary>
    /// This DELETE reads an explicit [FromBody] list, so clients send the same
    /// RoleDocumentIdsRequest shape as the assign call.
    /// </summary>
    [HttpDelete("{id}/documents")]
    [MustHavePermission(Action.Update, Resource.Roles)]
    [OpenApiOperation("Remove document mappings from a role.", "")]
    public Task<int> RemoveRoleDocumentsAsync(
        string id,
        [FromBody] RoleDocumentIdsRequest request,
        CancellationToken cancellationToken)
        => _roleService.RemoveDocumentsAsync(id, request.DocumentIds, cancellationToken);
}

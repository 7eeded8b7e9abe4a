/*
 * Declares the role operations the application layer calls: listing, counting and name checks,
 * reads with or without permissions, create-or-update, permission updates, deletion and marking a
 * default role. It also reads and changes the document ids linked to a role, given as lists of
 * ids. RoleDto is the read shape, and the request classes carry create or update input, a
 * permission list and a document id list.
 */
using Pelrilia.Application.Common.Interfaces;
using Pelrilia.Shared.Authorization;

namespace Pelrilia.Application.Identity.Roles;

public interface IRoleService : ITransientService
{
    Task<List<RoleDto>> GetListAsync(string? role, Guid? operatorId, bool operatorScopedOnly, CancellationToken cancellationToken);

    Task<int> GetCountAsync(CancellationToken cancellationToken);

    /// <summary>
    /// excludeId names a role to leave out of the check, so an existing role can keep its own name
    /// when edited.
    /// </summary>
    Task<bool> ExistsAsync(string roleName, string? excludeId);

    Task<RoleDto> GetByIdAsync(string id);

    Task<RoleDto> GetByIdWithPermissionsAsync(string roleId, CancellationToken cancellationToken);

    Task<string> CreateOrUpdateAsync(CreateOrUpdateRoleRequest request);

    Task<string> UpdatePermissionsAsync(UpdateRolePermissionsRequest request, CancellationToken cancellationToken);

    Task<string> DeleteAsync(string id);

    Task<string> SetDefaultAsync(string roleId, CancellationToken cancellationToken);

    Task<List<Guid>> GetRoleDocumentIdsAsync(string roleId, CancellationToken cancellationToken);

    Task<int> AssignDocumentsAsync(string roleId, IReadOnlyList<Guid> documentIds, CancellationToken cancellationToken);

    Task<int> RemoveDocumentsAsync(string roleId, IReadOnlyList<Guid> documentIds, CancellationToken cancellationToken);
}

public class RoleDto
{
    public string Id { get; set; } = default!;
    public string Name { get; set; } = default!;
    /// <summary>
    /// IdentityName is the stored name; for an operator role it has the form BuildInternalName
    /// makes, e.g. the operator id as 32 hex digits, a colon, then the trimmed name.
    /// </summary>
    public string? IdentityName { get; set; }
    public string? DisplayName { get; set; }
    public string? Description { get; set; }
    public Guid? OperatorId { get; set; }
    public string? OperatorName { get; set; }
    public bool IsDefault { get; set; }
    public RoleAccountType AccountType { get; set; }
    public List<string>? Permissions { get; set; }
}

public class CreateOrUpdateRoleRequest
{
    public string? Id { get; set; }
    public string Name { get; set; } = default!;
    public string? Description { get; set; }
    public Guid? OperatorId { get; set; }
    public RoleAccountType? AccountType { get; set; }
}

public class UpdateRolePermissionsRequest
{
    public string RoleId { get; set; } = default!;
    public List<string> Permissions { get; set; } = default!;
}

public class RoleDocumentIdsRequest
{
    public List<Guid> DocumentIds { get; set; } = new();
}

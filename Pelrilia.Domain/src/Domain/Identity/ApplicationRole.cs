/*
 * Domain events about roles, each carrying the role's id and name as strings; the created, updated
 * and deleted variants share that base, and the updated variant adds a flag that tells whether
 * permissions changed, false by default.
 */
using Pelrilia.Domain.Common.Contracts;

namespace Pelrilia.Domain.Identity;

public abstract class ApplicationRoleEvent : DomainEvent
{
    public string RoleId { get; set; }
    public string RoleName { get; set; }

    protected ApplicationRoleEvent(string roleId, string roleName)
    {
        RoleId = roleId;
        RoleName = roleName;
    }
}

public class ApplicationRoleCreatedEvent : ApplicationRoleEvent
{
    public ApplicationRoleCreatedEvent(string roleId, string roleName)
        : base(roleId, roleName)
    {
    }
}

public class ApplicationRoleUpdatedEvent : ApplicationRoleEvent
{
    public bool PermissionsUpdated { get; set; }

    public ApplicationRoleUpdatedEvent(string roleId, string roleName, bool permissionsUpdated = false)
        : base(roleId, roleName)
    {
        PermissionsUpdated = permissionsUpdated;
    }
}

public class ApplicationRoleDeletedEvent : ApplicationRoleEvent
{
    /// <summary>
    /// Not set by this constructor, so it reads false unless a caller assigns it afterwards.
    /// </summary>
    public bool PermissionsUpdated { get; set; }

    public ApplicationRoleDeletedEvent(string roleId, string roleName)
        : base(roleId, roleName)
    {
    }
}

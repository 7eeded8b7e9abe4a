using Microsoft.AspNetCore.Identity;
using Pelrilia.Shared.Authorization;

namespace Pelrilia.Infrastructure.Identity;

public class ApplicationRole : IdentityRole
{
    public string? Description { get; set; }

    /// <summary>The name users see; operator-scoped roles store an internal name in Name.</summary>
    public string? DisplayName { get; set; }

    /// <summary>Set on roles that belong to one operator; null on platform roles.</summary>
    public Guid? OperatorId { get; set; }

    public RoleAccountType AccountType { get; set; } = RoleAccountType.Admin;

    public ApplicationRole()
    {
    }

    public ApplicationRole(string roleName, string? description = null)
        : base(roleName)
    {
        Description = description;
        NormalizedName = roleName.ToUpperInvariant();
    }
}

public class ApplicationRoleClaim : IdentityRoleClaim<string>
{
    public string? CreatedBy { get; set; }
    public DateTime CreatedOn { get; set; } = DateTime.UtcNow;
}

/*
 * Domain events about users identified by a string id; the created variant carries only the id,
 * while the updated variant also flags whether the user's roles changed, which defaults to false
 * when omitted.
 */
using Pelrilia.Domain.Common.Contracts;

namespace Pelrilia.Domain.Identity;

public abstract class ApplicationUserEvent : DomainEvent
{
    public string UserId { get; set; }

    protected ApplicationUserEvent(string userId)
    {
        UserId = userId;
    }
}

public class ApplicationUserCreatedEvent : ApplicationUserEvent
{
    public ApplicationUserCreatedEvent(string userId)
        : base(userId)
    {
    }
}

public class ApplicationUserUpdatedEvent : ApplicationUserEvent
{
    public bool RolesUpdated { get; set; }

    public ApplicationUserUpdatedEvent(string userId, bool rolesUpdated = false)
        : base(userId)
    {
        RolesUpdated = rolesUpdated;
    }
}

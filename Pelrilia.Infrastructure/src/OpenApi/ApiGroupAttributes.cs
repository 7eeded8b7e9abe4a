/*
 * Attributes that tag a controller with a fixed API group name. ApiGroupAttribute stores the name
 * in the GroupName it inherits from ApiExplorerSettingsAttribute, and each subclass passes one
 * constant string to it. ModuleRouteConvention reads the first such attribute on a controller.
 * When that name matches a configured module, ignoring case, it rewrites the controller's routes
 * under that module's prefix.
 */
using Microsoft.AspNetCore.Mvc;

namespace Pelrilia.Infrastructure.OpenApi;

public class ApiGroupAttribute : ApiExplorerSettingsAttribute
{
    /// <summary>
    /// Any name is accepted. A name with no matching entry in ModuleSettings.Modules only sets the
    /// group and leaves the routes unchanged.
    /// </summary>
    public ApiGroupAttribute(string groupName)
    {
        GroupName = groupName;
    }
}

public class AuthApiAttribute : ApiGroupAttribute
{
    public AuthApiAttribute() : base("Auth") { }
}

public class UsersApiAttribute : ApiGroupAttribute
{
    public UsersApiAttribute() : base("Users") { }
}

public class OperatorsApiAttribute : ApiGroupAttribute
{
    public OperatorsApiAttribute() : base("Operators") { }
}

public class FormsApiAttribute : ApiGroupAttribute
{
    public FormsApiAttribute() : base("Forms") { }
}

public class PublicationsApiAttribute : ApiGroupAttribute
{
    public PublicationsApiAttribute() : base("Publications") { }
}

public class TrainingApiAttribute : ApiGroupAttribute
{
    public TrainingApiAttribute() : base("Training") { }
}

public class DirectoryApiAttribute : ApiGroupAttribute
{
    public DirectoryApiAttribute() : base("Directory") { }
}

public class SyncApiAttribute : ApiGroupAttribute
{
    public SyncApiAttribute() : base("Sync") { }
}

public class NotificationsApiAttribute : ApiGroupAttribute
{
    public NotificationsApiAttribute() : base("Notifications") { }
}

public class IntegrationsApiAttribute : ApiGroupAttribute
{
    public IntegrationsApiAttribute() : base("Integrations") { }
}

public class ObservabilityApiAttribute : ApiGroupAttribute
{
    public ObservabilityApiAttribute() : base("Observability") { }
}

public class SystemApiAttribute : ApiGroupAttribute
{
    public SystemApiAttribute() : base("System") { }
}

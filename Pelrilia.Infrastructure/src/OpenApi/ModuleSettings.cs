/*
 * Bound options for modular API docs. Modules supplies the name, version and title that
 * ModuleRouteConvention matches against controller groups.
 */
namespace Pelrilia.Infrastructure.OpenApi;

public class ModuleSettings
{
    public bool EnableModularDocs { get; set; } = true;
    public List<ModuleInfo> Modules { get; set; } = [];
    public string DefaultModuleName { get; set; } = "All";
    public string DefaultModuleTitle { get; set; } = "All APIs";
    public string DefaultModule { get; set; } = "Auth";
}

public class ModuleInfo
{
    public string Name { get; set; } = string.Empty;
    public string Version { get; set; } = "v1";
    public string Title { get; set; } = string.Empty;
}

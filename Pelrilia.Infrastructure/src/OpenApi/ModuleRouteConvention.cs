/*
 * Rewrites attribute route templates at startup so that each controller belonging to a configured
 * module sits under that module's version and kebab-case name. The constructor indexes
 * ModuleSettings.Modules by name. Apply then finds each controller's group name, looks it up, and
 * passes each controller-level template through InsertModuleSegment, which relies on
 * LooksLikeApiVersionPlaceholder, NormalizeVersionSegment and ConvertToKebabCase. Controllers with
 * no matching module are left as they are, and so are templates whose first segment is not "api".
 */
using Microsoft.AspNetCore.Mvc.ApplicationModels;

namespace Pelrilia.Infrastructure.OpenApi;

public class ModuleRouteConvention : IApplicationModelConvention
{
    private readonly IReadOnlyDictionary<string, ModuleInfo> _modulesByName;

    public ModuleRouteConvention(ModuleSettings moduleSettings)
    {
        // A null module list counts as empty and blank names are dropped. Two names that differ
        // only in case make ToDictionary throw.
        _modulesByName = (moduleSettings.Modules ?? [])
            .Where(m => !string.IsNullOrWhiteSpace(m.Name))
            .ToDictionary(m => m.Name, m => m, StringComparer.OrdinalIgnoreCase);
    }

    public void Apply(ApplicationModel application)
    {
        foreach (var controller in application.Controllers)
        {
            // The attribute wins over the ApiExplorer group, and the namespace is only the last
            // fallback.
            var groupName = controller.Attributes.OfType<ApiGroupAttribute>().FirstOrDefault()?.GroupName
                            ?? controller.ApiExplorer?.GroupName
                            ?? GetModuleNameFromNamespace(controller.ControllerType.Namespace);

            if (string.IsNullOrWhiteSpace(groupName)
                || !_modulesByName.TryGetValue(groupName, out var module))
                continue;

            var modulePrefix = ConvertToKebabCase(module.Name);
            var moduleVersionSegment = NormalizeVersionSegment(module.Version);

            foreach (var selector in controller.Selectors)
            {
                var template = selector.AttributeRouteModel?.Template;
                if (string.IsNullOrWhiteSpace(template))
                    continue;

                // Example: AuthController in module "Auth" with version "1" and template
                // "api/v{version:apiVersion}/[controller]" ends up as "api/v1/auth".
                var newTemplate = InsertModuleSegment(template, modulePrefix, moduleVersionSegment, ConvertToKebabCase(controller.ControllerName));
                selector.AttributeRouteModel!.Template = newTemplate;
            }
        }
    }

    internal static string? GetModuleNameFromNamespace(string? controllerNamespace)
    {
        if (string.IsNullOrWhiteSpace(controllerNamespace))
        {
            return null;
        }

        var marker = ".Controllers.";
        var index = controllerNamespace.IndexOf(marker, StringComparison.Ordinal);
        if (index < 0)
        {
            return null;
        }

        // For "X.Controllers.Forms.Admin" this returns "Forms". A namespace ending in
        // ".Controllers" has no trailing dot, so it matches nothing and gives null.
        return controllerNamespace[(index + marker.Length)..]
            .Split('.', StringSplitOptions.RemoveEmptyEntries)
            .FirstOrDefault();
    }

    private static string InsertModuleSegment(string template, string modulePrefix, string moduleVersionSegment, string controllerPrefix)
    {
        // Backslashes become slashes and empty segments are dropped, so a rewritten template never
        // starts with "/". The early returns below give back the template exactly as it was passed
        // in.
        var segments = template.Replace('\\', '/').TrimStart('/').Split('/', StringSplitOptions.RemoveEmptyEntries).ToList();
        if (segments.Count == 0)
            return template;

        if (!segments[0].Equals("api", StringComparison.OrdinalIgnoreCase))
            return template;

        var insertionIndex = 1;

        // Replace a generic api-version placeholder so modules force their own version.
        if (segments.Count > 1 && LooksLikeApiVersionPlaceholder(segments[1]))
        {
            segments[1] = moduleVersionSegment;
        }

        // A second segment that is the module version or "v" followed by a digit is taken as a
        // version, so the module goes after it.
        if (segments.Count > 1
            && (segments[1].Equals(moduleVersionSegment, StringComparison.OrdinalIgnoreCase)
                || (segments[1].Length > 1
                    && segments[1].StartsWith("v", StringComparison.OrdinalIgnoreCase)
                    && char.IsDigit(segments[1][1]))))
        {
            insertionIndex = 2;
        }

        // When the module segment is already in place nothing is inserted, so applying the
        // convention twice does not add it again.
        if (segments.Count > insertionIndex && segments[insertionIndex].Equals(modulePrefix, StringComparison.OrdinalIgnoreCase))
            return string.Join('/', segments);

        segments.Insert(insertionIndex, modulePrefix);

        // Controllers like AuthController map to /auth; retire duplicated /auth/auth.
        if (segments.Count > insertionIndex + 1 && segments[insertionIndex + 1].Equals("[controller]", StringComparison.OrdinalIgnoreCase) && controllerPrefix.Equals(modulePrefix, StringComparison.OrdinalIgnoreCase))
        {
            segments.RemoveAt(insertionIndex + 1);
        }

        return string.Join('/', segments);
    }

    private static bool LooksLikeApiVersionPlaceholder(string segment)
    {
        if (string.IsNullOrWhiteSpace(segment))
        {
            return false;
        }

        var normalized = segment.Replace(" ", string.Empty, StringComparison.Ordinal);
        // Spaces are removed first, so "v{version:apiVersion}" and "v{ version : apiVersion }"
        // both match, while "v{id}" does not.
        return normalized.StartsWith("v{", StringComparison.OrdinalIgnoreCase)
               && normalized.Contains("version", StringComparison.OrdinalIgnoreCase)
               && normalized.Contains("apiVersion", StringComparison.OrdinalIgnoreCase);
    }

    private static string NormalizeVersionSegment(string version)
    {
        if (string.IsNullOrWhiteSpace(version))
        {
            return "v1";
        }

        var trimmed = version.Trim();
        // "2" becomes "v2". A leading "V" keeps its case, which works because the checks in
        // InsertModuleSegment ignore case.
        return trimmed.StartsWith("v", StringComparison.OrdinalIgnoreCase)
            ? trimmed
            : $"v{trimmed}";
    }

    private static string ConvertToKebabCase(string input)
    {
        if (string.IsNullOrEmpty(input)) return input;
        // A hyphen goes before an uppercase letter that starts a lowercase run or that follows a
        // lowercase letter, never at position 0. So "OpenApi" becomes "open-api" and "APIKeys"
        // becomes "api-keys".
        return System.Text.RegularExpressions.Regex
            .Replace(input, "(?<!^)([A-Z][a-z]|(?<=[a-z])[A-Z])", "-$1",
                System.Text.RegularExpressions.RegexOptions.Compiled)
            .Trim()
            .ToLower();
    }
}

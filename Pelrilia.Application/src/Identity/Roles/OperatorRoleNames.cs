namespace Pelrilia.Application.Identity.Roles;

/// <summary>
/// Operator-scoped roles are stored under "{operatorId}:{name}" so that two operators may use the
/// same display name; users see the display name (or the part after the prefix).
/// </summary>
public static class OperatorRoleNames
{
    private const char Separator = ':';

    public static string BuildInternalName(Guid operatorId, string name) =>
        $"{operatorId:N}{Separator}{name.Trim()}";

    public static string GetUserFacingLabel(Guid? operatorId, string? name, string? displayName)
    {
        if (!string.IsNullOrWhiteSpace(displayName))
        {
            return displayName;
        }

        if (operatorId.HasValue && name is not null)
        {
            var prefix = $"{operatorId.Value:N}{Separator}";
            if (name.StartsWith(prefix, StringComparison.Ordinal))
            {
                return name[prefix.Length..];
            }
        }

        return name ?? string.Empty;
    }
}

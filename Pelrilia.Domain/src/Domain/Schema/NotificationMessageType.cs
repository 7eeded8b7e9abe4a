/*
 * String constants for notification message kinds, alert or update.
 */
namespace Pelrilia.Domain.Schema;

public static class NotificationMessageType
{
    public const string Alert  = "Alert";
    public const string Update = "Update";
}

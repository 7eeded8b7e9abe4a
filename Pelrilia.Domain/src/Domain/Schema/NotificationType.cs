/*
 * String constants naming notification types, each equal to its field name.
 */
namespace Pelrilia.Domain.Schema;

public static class NotificationType
{
    public const string Broadcast     = "Broadcast";
    public const string Targeted      = "Targeted";
    public const string System        = "System";
    /// <summary>
    /// Training and Publication hold the same text as the NotificationModule constants.
    /// </summary>
    public const string Training      = "Training";
    public const string Publication   = "Publication";
    public const string Alert         = "Alert";
}

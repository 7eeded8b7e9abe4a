/*
 * Holds the single push provider name constant, FCM.
 */
namespace Pelrilia.Domain.Schema;

public static class PushNotificationProvider
{
    public const string FCM = "FCM";
}

/*
 * Input for sending a push notification to an operator. Title and Body are non-nullable; the other
 * fields are optional, and Data holds string key-value pairs.
 */
namespace Pelrilia.Application.Requests.PushNotifications;

public class SendPushNotificationToOperatorRequest : IRequest<SendPushNotificationToOperatorResult>
{
    public Guid? OperatorId { get; set; }
    public string Title { get; set; } = null!;
    public string Body { get; set; } = null!;
    public string? MessageType { get; set; }
    public string? Module { get; set; }
    public Dictionary<string, string>? Data { get; set; }
    public string? ActionUrl { get; set; }
}

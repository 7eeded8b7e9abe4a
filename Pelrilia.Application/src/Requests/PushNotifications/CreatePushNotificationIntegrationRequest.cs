/*
 * Input for creating a push notification integration, answered with a Guid. Its validator checks
 * only Provider, FcmProjectId and FcmServiceAccountJson.
 */
namespace Pelrilia.Application.Requests.PushNotifications;

public class CreatePushNotificationIntegrationRequest : IRequest<Guid>
{
    public string Provider { get; set; } = null!;
    public Guid? OperatorId { get; set; }
    public string? FcmServerKey { get; set; }
    public string? FcmSenderId { get; set; }
    public string? FcmProjectId { get; set; }
    public string? FcmServiceAccountJson { get; set; }
}

/*
 * Input for updating an integration by Id. Every other property, including IsEnabled, is nullable,
 * so each one can be left unset.
 */
namespace Pelrilia.Application.Requests.PushNotifications;

public class UpdatePushNotificationIntegrationRequest : IRequest<Guid>
{
    public Guid Id { get; set; }
    public string? FcmServerKey { get; set; }
    public string? FcmSenderId { get; set; }
    public string? FcmProjectId { get; set; }
    public string? FcmServiceAccountJson { get; set; }
    public bool? IsEnabled { get; set; }
}

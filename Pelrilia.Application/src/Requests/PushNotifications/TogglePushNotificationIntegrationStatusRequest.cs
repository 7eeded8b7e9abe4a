/*
 * Sets an integration's enabled flag to IsEnabled and is answered with a Guid.
 */
namespace Pelrilia.Application.Requests.PushNotifications;

public class TogglePushNotificationIntegrationStatusRequest : IRequest<Guid>
{
    public Guid Id { get; set; }
    public bool IsEnabled { get; set; }
}

/*
 * Query for one push notification integration, answered with a PushNotificationIntegrationDto; the
 * constructor sets the Id.
 */
using Pelrilia.Application.Dto;

namespace Pelrilia.Application.Requests.PushNotifications;

public class GetPushNotificationIntegrationQuery : IRequest<PushNotificationIntegrationDto>
{
    public Guid Id { get; set; }

    public GetPushNotificationIntegrationQuery(Guid id)
    {
        Id = id;
    }
}

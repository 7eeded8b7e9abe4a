/*
 * Validates update requests by requiring only a non-empty Id. The FCM fields and IsEnabled pass
 * unchecked, empty strings included.
 */
using Pelrilia.Application.Common.Validation;

namespace Pelrilia.Application.Requests.PushNotifications;

public class UpdatePushNotificationIntegrationRequestValidator : CustomValidator<UpdatePushNotificationIntegrationRequest>
{
    public UpdatePushNotificationIntegrationRequestValidator()
    {
        RuleFor(p => p.Id)
            .NotEmpty().WithMessage("Integration ID is required");
    }
}

/*
 * Rejects toggle requests whose Id is Guid.Empty, the default when none is supplied. IsEnabled
 * needs no rule because a bool always has a value.
 */
using Pelrilia.Application.Common.Validation;

namespace Pelrilia.Application.Requests.PushNotifications;

public class TogglePushNotificationIntegrationStatusRequestValidator : CustomValidator<TogglePushNotificationIntegrationStatusRequest>
{
    public TogglePushNotificationIntegrationStatusRequestValidator()
    {
        RuleFor(x => x.Id)
            .NotEmpty()
            .WithMessage("Integration ID is required.");
    }
}

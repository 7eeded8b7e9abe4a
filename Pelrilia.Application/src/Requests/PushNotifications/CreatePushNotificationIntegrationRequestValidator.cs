/*
 * Validates creation requests. Provider must equal the exact, case-sensitive string "FCM", and
 * FcmServiceAccountJson and FcmProjectId must be non-empty.
 */
using Pelrilia.Application.Common.Validation;

namespace Pelrilia.Application.Requests.PushNotifications;

public class CreatePushNotificationIntegrationRequestValidator : CustomValidator<CreatePushNotificationIntegrationRequest>
{
    public CreatePushNotificationIntegrationRequestValidator()
    {
        RuleFor(p => p.Provider)
            .NotEmpty()
            .Must(p => p == "FCM").WithMessage("Provider must be FCM");

        // FcmServerKey, FcmSenderId and OperatorId have no rule here, so they may be left null.
        RuleFor(p => p.FcmServiceAccountJson)
            .NotEmpty().WithMessage("FCM Service Account JSON is required");

        RuleFor(p => p.FcmProjectId)
            .NotEmpty().WithMessage("FCM Project ID is required");
    }
}

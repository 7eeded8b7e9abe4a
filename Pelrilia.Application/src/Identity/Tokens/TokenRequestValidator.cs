/*
 * Checks a sign-in token request before it is processed: email and password are required, while
 * device, location and push-token fields are optional and checked only when supplied.
 */
using Pelrilia.Application.Common.Validation;
using Pelrilia.Application.Identity.Users;
using FluentValidation;

namespace Pelrilia.Application.Identity.Tokens;

public class TokenRequestValidator : CustomValidator<TokenRequest>
{
    public TokenRequestValidator()
    {
        // With Cascade Stop, an empty email reports only the NotEmpty failure; the custom message
        // replaces only the EmailAddress failure text.
        RuleFor(p => p.Email).Cascade(CascadeMode.Stop).NotEmpty().EmailAddress()
            .WithMessage("Invalid Email Address.");
        // Only presence is checked; no length or strength rule applies.
        RuleFor(p => p.Password).Cascade(CascadeMode.Stop).NotEmpty();

        // Device info validations
        RuleFor(p => p.DeviceId)
            .MaximumLength(256)
            .When(p => !string.IsNullOrEmpty(p.DeviceId));

        // Each When guard skips null or empty strings, so a 101-character model fails while an
        // omitted one passes.
        RuleFor(p => p.DeviceModel)
            .MaximumLength(100)
            .When(p => !string.IsNullOrEmpty(p.DeviceModel));

        RuleFor(p => p.OsVersion)
            .MaximumLength(50)
            .When(p => !string.IsNullOrEmpty(p.OsVersion));

        RuleFor(p => p.AppVersion)
            .MaximumLength(50)
            .When(p => !string.IsNullOrEmpty(p.AppVersion));

        RuleFor(p => p.BuildNumber)
            .MaximumLength(50)
            .When(p => !string.IsNullOrEmpty(p.BuildNumber));

        RuleFor(p => p.DeviceType)
            .MaximumLength(20)
            .When(p => !string.IsNullOrEmpty(p.DeviceType));

        RuleFor(p => p.Platform)
            .MaximumLength(20)
            .When(p => !string.IsNullOrEmpty(p.Platform));

        RuleFor(p => p.UserAgent)
            .MaximumLength(500)
            .When(p => !string.IsNullOrEmpty(p.UserAgent));

        RuleFor(p => p.Country)
            .MaximumLength(100)
            .When(p => !string.IsNullOrEmpty(p.Country));

        RuleFor(p => p.City)
            .MaximumLength(100)
            .When(p => !string.IsNullOrEmpty(p.City));

        RuleFor(p => p.PushToken)
            .MaximumLength(500)
            .When(p => !string.IsNullOrEmpty(p.PushToken));

        // Bounds are inclusive, so exactly -90 or 90 passes.
        RuleFor(p => p.Latitude)
            .InclusiveBetween(-90, 90)
            .When(p => p.Latitude.HasValue)
            .WithMessage("Latitude must be between -90 and 90.");

        // Checked independently of Latitude, so a request may carry one coordinate without the
        // other.
        RuleFor(p => p.Longitude)
            .InclusiveBetween(-180, 180)
            .When(p => p.Longitude.HasValue)
            .WithMessage("Longitude must be between -180 and 180.");
    }
}

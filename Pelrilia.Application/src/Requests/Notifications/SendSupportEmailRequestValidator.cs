/*
 * Checks a support email request: the subject must be present and at most 500 characters, the body
 * present with no length limit, and the sender address present and well-formed. Type has no rule
 * here.
 */
using Pelrilia.Application.Common.Validation;

namespace Pelrilia.Application.Requests.Notifications;

/// <summary>
/// Validator for support email request.
/// </summary>
public class SendSupportEmailRequestValidator : CustomValidator<SendSupportEmailRequest>
{
    public SendSupportEmailRequestValidator()
    {
        RuleFor(x => x.Subject)
            .NotEmpty()
            .MaximumLength(500)
            .WithMessage("Subject is required and must be at most 500 characters.");

        RuleFor(x => x.Body)
            .NotEmpty()
            .WithMessage("Email body is required.");

        RuleFor(x => x.SenderEmail)
            .NotEmpty()
            .EmailAddress()
            .WithMessage("A valid sender email is required.");
    }
}

/*
 * Rejects a by-type request unless it names a non-empty operator and one of three exact,
 * case-sensitive type names.
 */
using Pelrilia.Application.Common.Validation;
using FluentValidation;

namespace Pelrilia.Application.Requests.Directory.Contacts;

public class GetContactsByTypeRequestValidator : CustomValidator<GetContactsByTypeRequest>
{
    public GetContactsByTypeRequestValidator()
    {
        RuleFor(x => x.OperatorId)
            .NotEmpty()
            .WithMessage("Operator ID is required.");

        // WithMessage attaches only to the Must check, so an empty Type reports FluentValidation's
        // default NotEmpty message.
        RuleFor(x => x.Type)
            .NotEmpty()
            .Must(type => type == "Operator" || type == "Quick" || type == "Emergency")
            .WithMessage("Type must be Operator, Quick, or Emergency.");
    }
}

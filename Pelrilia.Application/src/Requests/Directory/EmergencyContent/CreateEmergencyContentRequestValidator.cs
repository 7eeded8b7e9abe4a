/*
 * Declares the FluentValidation rules for creating emergency content: an operator Id, a language
 * code and a title are required, each with its own length cap.
 */
using FluentValidation;
using Pelrilia.Application.Common.Validation;

namespace Pelrilia.Application.Requests.Directory.EmergencyContent;

public class CreateEmergencyContentRequestValidator : CustomValidator<CreateEmergencyContentRequest>
{
    public CreateEmergencyContentRequestValidator()
    {
        RuleFor(x => x.OperatorId)
            .NotEmpty()
            .WithMessage("Operator ID is required.");

        // A Lang of 10 characters passes and one of 11 fails; Content has no rule at all.
        RuleFor(x => x.Lang)
            .NotEmpty()
            .MaximumLength(10)
            .WithMessage("Lang is required and must be at most 10 characters (e.g. EN, FR).");

        RuleFor(x => x.Title)
            .NotEmpty()
            .MaximumLength(500)
            .WithMessage("Title is required and must be at most 500 characters.");
    }
}

/*
 * Checks a CreateOccurrenceRequest: OperatorId must not be Guid.Empty, and each optional text
 * field is length-checked only when it holds text. Email must also have a valid address form.
 * Fields with no rule here, such as the file and id lists, are not checked.
 */
using FluentValidation;
using Pelrilia.Application.Common.Validation;

namespace Pelrilia.Application.Requests.Occurrence;

public class CreateOccurrenceRequestValidator : CustomValidator<CreateOccurrenceRequest>
{
    public CreateOccurrenceRequestValidator()
    {
        // NotEmpty on a Guid rejects only Guid.Empty, since a Guid can't be null.
        RuleFor(x => x.OperatorId)
            .NotEmpty();

        RuleFor(x => x.ReportTitle)
            .MaximumLength(500)
            .When(x => !string.IsNullOrEmpty(x.ReportTitle));

        RuleFor(x => x.Status)
            .MaximumLength(50)
            .When(x => !string.IsNullOrEmpty(x.Status));

        RuleFor(x => x.FirstName)
            .MaximumLength(100)
            .When(x => !string.IsNullOrEmpty(x.FirstName));

        RuleFor(x => x.LastName)
            .MaximumLength(100)
            .When(x => !string.IsNullOrEmpty(x.LastName));

        // When applies to both rules before it, so a null or empty Email passes without a format
        // check; a 300-character address fails on length.
        RuleFor(x => x.Email)
            .MaximumLength(256)
            .EmailAddress()
            .When(x => !string.IsNullOrEmpty(x.Email));

        RuleFor(x => x.FlightNumber)
            .MaximumLength(50)
            .When(x => !string.IsNullOrEmpty(x.FlightNumber));

        RuleFor(x => x.OriginAirport)
            .MaximumLength(100)
            .When(x => !string.IsNullOrEmpty(x.OriginAirport));

        RuleFor(x => x.DestinationAirport)
            .MaximumLength(100)
            .When(x => !string.IsNullOrEmpty(x.DestinationAirport));

        RuleFor(x => x.AircraftOperator)
            .MaximumLength(200)
            .When(x => !string.IsNullOrEmpty(x.AircraftOperator));

        RuleFor(x => x.AircraftType)
            .MaximumLength(100)
            .When(x => !string.IsNullOrEmpty(x.AircraftType));

        RuleFor(x => x.AircraftRegistration)
            .MaximumLength(50)
            .When(x => !string.IsNullOrEmpty(x.AircraftRegistration));

        RuleFor(x => x.Location)
            .MaximumLength(500)
            .When(x => !string.IsNullOrEmpty(x.Location));

        // Each narrative field has its own cap: 2000 characters for Situation, Problem and
        // Solution, and 5000 for AdditionalDetails.
        RuleFor(x => x.Situation)
            .MaximumLength(2000)
            .When(x => !string.IsNullOrEmpty(x.Situation));

        RuleFor(x => x.Problem)
            .MaximumLength(2000)
            .When(x => !string.IsNullOrEmpty(x.Problem));

        RuleFor(x => x.Solution)
            .MaximumLength(2000)
            .When(x => !string.IsNullOrEmpty(x.Solution));

        RuleFor(x => x.AdditionalDetails)
            .MaximumLength(5000)
            .When(x => !string.IsNullOrEmpty(x.AdditionalDetails));

        // A blank ReportNumber passes, and the handler then generates one; a supplied number is
        // held to 50 characters.
        RuleFor(x => x.ReportNumber)
            .MaximumLength(50)
            .When(x => !string.IsNullOrEmpty(x.ReportNumber));
    }
}

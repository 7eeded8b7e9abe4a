/*
 * Refuses an emergency-contacts request whose operator identifier is Guid.Empty, before the
 * handler runs.
 */
using Pelrilia.Application.Common.Validation;
using FluentValidation;

namespace Pelrilia.Application.Requests.Directory.Contacts;

public class GetEmergencyContactsRequestValidator : CustomValidator<GetEmergencyContactsRequest>
{
    public GetEmergencyContactsRequestValidator()
    {
        RuleFor(x => x.OperatorId)
            .NotEmpty()
            .WithMessage("Operator ID is required.");
    }
}

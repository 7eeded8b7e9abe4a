/*
 * Refuses an operator-contacts request whose operator identifier is Guid.Empty, reporting that the
 * operator ID is required.
 */
using Pelrilia.Application.Common.Validation;
using FluentValidation;

namespace Pelrilia.Application.Requests.Directory.Contacts;

public class GetOperatorContactsRequestValidator : CustomValidator<GetOperatorContactsRequest>
{
    public GetOperatorContactsRequestValidator()
    {
        RuleFor(x => x.OperatorId)
            .NotEmpty()
            .WithMessage("Operator ID is required.");
    }
}

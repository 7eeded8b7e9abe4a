/*
 * Validates the quick-call contacts request and rejects it with "Operator ID is required." when
 * OperatorId is the empty Guid.
 */
using FluentValidation;

namespace Pelrilia.Application.Requests.Directory.Contacts;

public class GetQuickCallContactsRequestValidator : Common.Validation.CustomValidator<GetQuickCallContactsRequest>
{
    public GetQuickCallContactsRequestValidator()
    {
        RuleFor(x => x.OperatorId)
            .NotEmpty()
            .WithMessage("Operator ID is required.");
    }
}

/*
 * Checks the list request's optional filters and paging bounds before the handler runs.
 */
using Pelrilia.Application.Common.Validation;
using FluentValidation;

namespace Pelrilia.Application.Requests.Directory.Contacts;

public class GetContactsRequestValidator : CustomValidator<GetContactsRequest>
{
    public GetContactsRequestValidator()
    {
        RuleFor(x => x.OperatorId)
            .Must(id => id == null || id != Guid.Empty)
            .WithMessage("Operator ID must be a valid GUID if provided.");

        // A null Type passes, but an empty string fails, since it matches none of the three names.
        RuleFor(x => x.Type)
            .Must(type => type == null || type == "Operator" || type == "Quick" || type == "Emergency")
            .WithMessage("Type must be Operator, Quick, or Emergency.");

        RuleFor(x => x.PageNumber)
            .GreaterThanOrEqualTo(1);

        // Page size is held to 1 through 100.
        RuleFor(x => x.PageSize)
            .GreaterThanOrEqualTo(1)
            .LessThanOrEqualTo(100);
    }
}

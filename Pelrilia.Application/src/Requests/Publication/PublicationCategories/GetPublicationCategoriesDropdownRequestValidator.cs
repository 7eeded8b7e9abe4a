using FluentValidation;
using Pelrilia.Application.Common.Validation;

namespace Pelrilia.Application.Requests.Publication.PublicationCategories;

/// <summary>
/// Both filters are optional. Null passes, and any supplied GUID passes except Guid.Empty, which
/// fails with that field's message. These checks only test the form of the ids; existence is not
/// looked up here.
/// </summary>
public class GetPublicationCategoriesDropdownRequestValidator : CustomValidator<GetPublicationCategoriesDropdownRequest>
{
    public GetPublicationCategoriesDropdownRequestValidator()
    {
        RuleFor(x => x.OperatorId)
            .Must(id => !id.HasValue || id.Value != Guid.Empty)
            .WithMessage("Operator ID must be a valid GUID if provided.");

        RuleFor(x => x.IntegrationId)
            .Must(id => !id.HasValue || id.Value != Guid.Empty)
            .WithMessage("Integration ID must be a valid GUID if provided.");
    }
}

using Pelrilia.Application.Common.Validation;

namespace Pelrilia.Application.Requests.Occurrence.OccurrenceCategories;

/// <summary>
/// Validator for GetRootOccurrenceCategoriesRequest that validates:
/// - Optional operator ID filter
/// </summary>
public class GetRootOccurrenceCategoriesRequestValidator : CustomValidator<GetRootOccurrenceCategoriesRequest>
{
    public GetRootOccurrenceCategoriesRequestValidator()
    {
        // Null means no operator filter. Only Guid.Empty is rejected, because the specification
        // would otherwise silently ignore it.
        RuleFor(x => x.OperatorId)
            .Must(id => !id.HasValue || id.Value != Guid.Empty)
            .WithMessage("Operator ID must be a valid GUID if provided.");
    }
}

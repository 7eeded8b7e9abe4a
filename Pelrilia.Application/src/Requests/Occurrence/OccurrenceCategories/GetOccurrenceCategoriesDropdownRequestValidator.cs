/*
 * Rejects a request whose OperatorId is present but equals Guid.Empty. A null OperatorId passes,
 * and the handler then either sets it from the user's claim or leaves it unset.
 */
using Pelrilia.Application.Common.Validation;

namespace Pelrilia.Application.Requests.Occurrence.OccurrenceCategories;

/// <summary>
/// Validator for GetOccurrenceCategoriesDropdownRequest that validates:
/// - Optional operator ID filter
/// </summary>
public class GetOccurrenceCategoriesDropdownRequestValidator : CustomValidator<GetOccurrenceCategoriesDropdownRequest>
{
    public GetOccurrenceCategoriesDropdownRequestValidator()
    {
        // Guid.Empty fails here, while the specification would simply skip an empty operator
        // filter.
        RuleFor(x => x.OperatorId)
            .Must(id => !id.HasValue || (id.HasValue && id.Value != Guid.Empty))
            .WithMessage("Operator ID must be a valid GUID if provided.");
    }
}

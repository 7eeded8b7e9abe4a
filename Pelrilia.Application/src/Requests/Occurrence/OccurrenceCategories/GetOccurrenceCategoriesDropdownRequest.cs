using Pelrilia.Application.Dto;

namespace Pelrilia.Application.Requests.Occurrence.OccurrenceCategories;

/// <summary>
/// Request to get occurrence categories for dropdown.
/// </summary>
public class GetOccurrenceCategoriesDropdownRequest : IRequest<List<OccurrenceCategoryDropdownDto>>
{
    /// <summary>
    /// Optional operator ID to filter categories by specific operator.
    /// If not provided, returns all categories for the current tenant.
    /// </summary>
    public Guid? OperatorId { get; set; }

    /// <summary>
    /// Optional filter to only include parent/root categories.
    /// </summary>
    public bool? IsParent { get; set; }
}

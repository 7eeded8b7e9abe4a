using Pelrilia.Application.Dto;

namespace Pelrilia.Application.Requests.Occurrence.OccurrenceCategories;

/// <summary>
/// Request to get root occurrence categories (top-level categories only).
/// </summary>
public class GetRootOccurrenceCategoriesRequest : IRequest<List<OccurrenceCategoryDropdownDto>>
{
    /// <summary>
    /// Optional operator ID filter. If not provided, returns categories for all operators.
    /// </summary>
    public Guid? OperatorId { get; set; }

    /// <summary>
    /// Optional search term to filter by name.
    /// </summary>
    public string? SearchTerm { get; set; }
}

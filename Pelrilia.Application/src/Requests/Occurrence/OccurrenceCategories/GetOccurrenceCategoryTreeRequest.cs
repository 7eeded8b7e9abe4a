using Pelrilia.Application.Dto;

namespace Pelrilia.Application.Requests.Occurrence.OccurrenceCategories;

/// <summary>
/// Request to get occurrence category tree hierarchy.
/// </summary>
public class GetOccurrenceCategoryTreeRequest : IRequest<List<OccurrenceCategoryTreeDto>>
{
    /// <summary>
    /// Optional operator ID filter. If not provided, returns categories for all operators.
    /// </summary>
    public Guid? OperatorId { get; set; }

    /// <summary>
    /// Optional filter to include only active categories.
    /// </summary>
    public bool? IsActive { get; set; }
}

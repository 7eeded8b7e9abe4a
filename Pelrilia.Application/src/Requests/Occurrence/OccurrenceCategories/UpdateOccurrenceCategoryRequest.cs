/*
 * Carries the values an update replaces on one category; the handler returns its Id.
 */
namespace Pelrilia.Application.Requests.Occurrence.OccurrenceCategories;

public class UpdateOccurrenceCategoryRequest : IRequest<Guid>
{
    public Guid Id { get; set; }

    public string Name { get; set; } = default!;

    public Guid? ParentId { get; set; }

    public bool IsActive { get; set; }
}

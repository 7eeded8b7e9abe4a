/*
 * Loads the filtered categories, maps them to tree DTOs and adds each DTO to its parent's Children
 * list, returning only the roots. Children are attached to the same instances held in the root
 * list, so nesting of any depth shows under the roots. Each Children list keeps the
 * SortOrder-then-Name order.
 */
using Mapster;
using Pelrilia.Application.Dto;

namespace Pelrilia.Application.Requests.Occurrence.OccurrenceCategories;

public class GetOccurrenceCategoryTreeRequestHandler(
    IReadRepository<Domain.Schema.OccurrenceCategory> repository,
    ICurrentUser currentUser
) : IRequestHandler<GetOccurrenceCategoryTreeRequest, List<OccurrenceCategoryTreeDto>>
{
    public async Task<List<OccurrenceCategoryTreeDto>> Handle(
        GetOccurrenceCategoryTreeRequest request,
        CancellationToken cancellationToken
    )
    {
        var tenantId = currentUser.GetTenant();
        var spec = new GetOccurrenceCategoryTreeSpecification(request, tenantId);
        var categories = await repository.ListAsync(spec, cancellationToken);

        var categoryDtos = categories.Adapt<List<OccurrenceCategoryTreeDto>>();

        // Build hierarchical tree - return root categories with children
        var rootCategories = categoryDtos.Where(c => c.ParentId == null).ToList();

        // Build children lists
        var dict = categoryDtos.ToDictionary(c => c.Id);
        // A category whose parent was filtered out, such as an active child of an inactive parent
        // when IsActive is true, is neither a root nor a child and so is dropped.
        foreach (var category in categoryDtos)
        {
            if (category.ParentId.HasValue && dict.ContainsKey(category.ParentId.Value))
            {
                dict[category.ParentId.Value].Children.Add(category);
            }
        }

        return rootCategories;
    }
}

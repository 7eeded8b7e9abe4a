/*
 * Returns the active top-level categories of the caller's tenant as id and name pairs. They can be
 * narrowed by operator and name search, and the projection keeps the specification's order.
 */
using Pelrilia.Application.Dto;

namespace Pelrilia.Application.Requests.Occurrence.OccurrenceCategories;

public class GetRootOccurrenceCategoriesRequestHandler(
    IReadRepository<Domain.Schema.OccurrenceCategory> repository,
    ICurrentUser currentUser
) : IRequestHandler<GetRootOccurrenceCategoriesRequest, List<OccurrenceCategoryDropdownDto>>
{
    public async Task<List<OccurrenceCategoryDropdownDto>> Handle(
        GetRootOccurrenceCategoriesRequest request,
        CancellationToken cancellationToken
    )
    {
        // No operator is taken from the user here, so unless OperatorId is set, every caller sees
        // the roots of all operators.
        var spec = new GetRootOccurrenceCategoriesSpecification(request, currentUser.GetTenant());
        var categories = await repository.ListAsync(spec, cancellationToken);

        return categories
            .Select(c => new OccurrenceCategoryDropdownDto { Id = c.Id, Name = c.Name })
            .ToList();
    }
}

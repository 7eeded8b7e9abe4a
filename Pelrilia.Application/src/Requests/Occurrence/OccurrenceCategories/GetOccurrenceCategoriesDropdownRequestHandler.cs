using Pelrilia.Application.Dto;

namespace Pelrilia.Application.Requests.Occurrence.OccurrenceCategories;

/// <summary>
/// Handler for GetOccurrenceCategoriesDropdownRequest that:
/// 1. Filters by tenant ID
/// 2. Optionally filters by operator ID (from request or current user)
/// 3. Optionally filters root categories only
/// 4. Returns filtered list of occurrence categories
/// </summary>
public class GetOccurrenceCategoriesDropdownRequestHandler(
    IReadRepository<Domain.Schema.OccurrenceCategory> repository,
    ICurrentUser currentUser
)
    : IRequestHandler<GetOccurrenceCategoriesDropdownRequest, List<OccurrenceCategoryDropdownDto>>
{
    public async Task<List<OccurrenceCategoryDropdownDto>> Handle(
        GetOccurrenceCategoriesDropdownRequest request,
        CancellationToken cancellationToken
    )
    {
        // Non-admins see only their own operator's categories; without a usable operator id the
        // list is empty.
        if (!currentUser.IsInRole("Admin"))
        {
            if (!Guid.TryParse(currentUser.GetOperatorId(), out var operatorId))
            {
                return new List<OccurrenceCategoryDropdownDto>();
            }

            request.OperatorId = operatorId;
        }
        // Get current operator ID from user context if available and not overridden in request
        else if (!request.OperatorId.HasValue && !string.IsNullOrEmpty(currentUser.GetOperatorId()))
        {
            // An admin's explicit request operator overrides the admin's own. With neither, the
            // list covers all operators in the tenant. A non-Guid operator claim makes Guid.Parse
            // throw a FormatException.
            request.OperatorId = Guid.Parse(currentUser.GetOperatorId()!);
        }

        // The request object was changed above, so the specification sees the operator taken from
        // the user.
        var spec = new GetOccurrenceCategoriesDropdownSpecification(request, currentUser.GetTenant());
        var categories = await repository.ListAsync(spec, cancellationToken);

        return categories
            .Select(c => new OccurrenceCategoryDropdownDto
            {
                Id = c.Id,
                Name = c.Name
            })
            .ToList();
    }
}

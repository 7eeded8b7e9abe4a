/*
 * Loads the category by id within the caller's tenant and, for a non-admin, checks that it belongs
 * to their operator. It then overwrites the name, parent and active flag and saves. A missing
 * category raises NotFoundException before any role check; a failed ownership check raises
 * UnauthorizedException.
 */
namespace Pelrilia.Application.Requests.Occurrence.OccurrenceCategories;

public class UpdateOccurrenceCategoryRequestHandler(
    IRepository<Domain.Schema.OccurrenceCategory> repository,
    ICurrentUser currentUser,
    IStringLocalizer<UpdateOccurrenceCategoryRequestHandler> localizer
) : IRequestHandler<UpdateOccurrenceCategoryRequest, Guid>
{
    public async Task<Guid> Handle(
        UpdateOccurrenceCategoryRequest request,
        CancellationToken cancellationToken
    )
    {
        var tenantId = currentUser.GetTenant();
        var spec = new GetOccurrenceCategoryByIdSpecification(request.Id, tenantId);
        var category = await repository.FirstOrDefaultAsync(spec, cancellationToken);

        if (category == null)
        {
            throw new NotFoundException(localizer["Occurrence category not found."]);
        }

        if (!currentUser.IsInRole("Admin"))
        {
            var operatorIdString = currentUser.GetOperatorId();
            // A missing, blank or non-Guid operator claim denies the update outright rather than
            // allowing tenant-wide access.
            if (string.IsNullOrWhiteSpace(operatorIdString) || !Guid.TryParse(operatorIdString, out var operatorGuid))
            {
                throw new UnauthorizedException(localizer["Operator ID not found."]);
            }
            if (category.OperatorId != operatorGuid)
            {
                throw new UnauthorizedException(localizer["Access denied."]);
            }
        }

        // The handler never reads the request's ParentId itself, so whether the parent exists or
        // is the category itself is left to the validator.
        category.Update(
            request.Name,
            request.ParentId,
            null,
            request.IsActive,
            null
        );

        await repository.UpdateAsync(category, cancellationToken);

        return category.Id;
    }
}

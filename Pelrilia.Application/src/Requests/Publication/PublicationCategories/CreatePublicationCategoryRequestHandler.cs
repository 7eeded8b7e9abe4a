/*
 * Creates a publication category and returns its new id, after checking that a non-admin caller
 * acts for their own operator. When the new category is marked default, the handler looks up the
 * tenant's other defaults for the same operator and integration and switches each one off. The add
 * runs first, and the new id is excluded from that search.
 */
using MediatR;
using Pelrilia.Application.Common.Interfaces;
using Pelrilia.Application.Common.Persistence;
using Pelrilia.Domain.Schema;
using Ardalis.Specification;
using Pelrilia.Application.Common.Exceptions;

namespace Pelrilia.Application.Requests.Publication.PublicationCategories;

public class CreatePublicationCategoryRequestHandler : IRequestHandler<CreatePublicationCategoryRequest, Guid>
{
    private readonly IRepository<PublicationCategory> _repository;
    private readonly ICurrentUser _currentUser;
    

    public CreatePublicationCategoryRequestHandler(IRepository<PublicationCategory> repository, ICurrentUser currentUser)
    {
        _repository = repository;
        _currentUser = currentUser;
    }

    public async Task<Guid> Handle(CreatePublicationCategoryRequest request, CancellationToken cancellationToken)
    {
        // Admins may create for any operator; everyone else must carry an operator id claim that
        // parses as a GUID and equals request.OperatorId.
        if (!_currentUser.IsInRole("Admin"))
        {
            var currentOperatorId = _currentUser.GetOperatorId();
            if (string.IsNullOrWhiteSpace(currentOperatorId) || !Guid.TryParse(currentOperatorId, out var currentOperatorIdGuid))
                throw new UnauthorizedException("Operator ID not found.");
            if (request.OperatorId != currentOperatorIdGuid)
                throw new UnauthorizedException("Access denied.");
        }

        // Create the entity
        var category = new PublicationCategory(
            request.OperatorId,
            request.IntegrationId,
            request.Name!,
            request.IsActive,
            request.IsDefault);

        await _repository.AddAsync(category, cancellationToken);
        // Clearing runs after the add so the new category already has its id, which is passed on
        // so the new category is not unset with the others.
        if (request.IsDefault)
        {
            await ClearOtherDefaultsAsync(request.OperatorId, request.IntegrationId, category.Id, cancellationToken);
        }

        return category.Id;
    }
    private async Task ClearOtherDefaultsAsync(
        Guid operatorId,
        Guid integrationId,
        Guid currentId,
        CancellationToken cancellationToken)
    {
        var spec = new GetOtherDefaultPublicationCategoriesSpecification(
            _currentUser.GetTenant(),
            operatorId,
            integrationId,
            currentId);

        var others = await _repository.ListAsync(spec, cancellationToken);

        foreach (var other in others)
        {
            other.Update(isDefault: false);
            await _repository.UpdateAsync(other, cancellationToken);
        }
    }
}

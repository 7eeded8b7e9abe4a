/*
 * Returns the categories for a dropdown as id, name and default flag. The categories are filtered
 * through a specification built from the request and the caller's tenant.
 */
using MediatR;
using Pelrilia.Application.Common.Exceptions;
using Pelrilia.Application.Common.Interfaces;
using Pelrilia.Application.Common.Persistence;
using Pelrilia.Application.Dto;
using Pelrilia.Domain.Schema;
namespace Pelrilia.Application.Requests.Publication.PublicationCategories;

public class GetPublicationCategoriesDropdownRequestHandler : IRequestHandler<GetPublicationCategoriesDropdownRequest, List<PublicationCategoryDropdownDto>>
{
    private readonly IReadRepository<PublicationCategory> _repository;
    private readonly ICurrentUser _currentUser;
   

    public GetPublicationCategoriesDropdownRequestHandler(IReadRepository<PublicationCategory> repository, ICurrentUser currentUser)
    {
        _repository = repository;
        _currentUser = currentUser;
    }
    
    public async Task<List<PublicationCategoryDropdownDto>> Handle(GetPublicationCategoriesDropdownRequest request, CancellationToken cancellationToken)
    {
        // For non-admins, only an explicit operator id is checked: it must match their own parsed
        // claim.
        if (!_currentUser.IsInRole("Admin") && request.OperatorId.HasValue)
        {
            var currentOperatorId = _currentUser.GetOperatorId();
            if (string.IsNullOrWhiteSpace(currentOperatorId) || !Guid.TryParse(currentOperatorId, out var currentOperatorIdGuid))
                throw new UnauthorizedException("Operator ID not found.");
            if (request.OperatorId.Value != currentOperatorIdGuid)
                throw new UnauthorizedException("Access denied.");
        }
        // Inject user's operatorId here
        if (!request.OperatorId.HasValue && !string.IsNullOrEmpty(_currentUser.GetOperatorId()))
            request.OperatorId = Guid.Parse(_currentUser.GetOperatorId()!);

        var spec = new GetPublicationCategoriesDropdownSpecification(request, _currentUser.GetTenant());
        var categories = await _repository.ListAsync(spec, cancellationToken);

        // Results keep the order in which the specification returns them.
        return categories.Select(c => new PublicationCategoryDropdownDto
        {
            Id = c.Id,
            Name = c.Name!,
            IsDefault = c.IsDefault
        }).ToList();
    }
}

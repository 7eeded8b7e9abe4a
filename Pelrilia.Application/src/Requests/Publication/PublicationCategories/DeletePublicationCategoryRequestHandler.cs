/*
 * Deletes a publication category after three checks: it must be found by id within the caller's
 * tenant, its tenant must match when one is set, and a non-admin must own it through their
 * operator id. Messages go through the localizer, and the deleted category's id is returned.
 */
using MediatR;
using Microsoft.Extensions.Localization;
using Pelrilia.Application.Common.Exceptions;
using Pelrilia.Application.Common.Interfaces;
using Pelrilia.Application.Common.Persistence;
using Pelrilia.Application.Common.Localization;
using Pelrilia.Domain.Schema;

namespace Pelrilia.Application.Requests.Publication.PublicationCategories;

public class DeletePublicationCategoryRequestHandler : IRequestHandler<DeletePublicationCategoryRequest, Guid>
{
    private readonly IRepository<PublicationCategory> _repository;
    private readonly ICurrentUser _currentUser;
    private readonly IStringLocalizer<DeletePublicationCategoryRequestHandler> _localizer;

    public DeletePublicationCategoryRequestHandler(
        IRepository<PublicationCategory> repository,
        ICurrentUser currentUser,
        IStringLocalizer<DeletePublicationCategoryRequestHandler> localizer)
    {
        _repository = repository;
        _currentUser = currentUser;
        _localizer = localizer;
    }

    public async Task<Guid> Handle(DeletePublicationCategoryRequest request, CancellationToken cancellationToken)
    {
        var tenantId = _currentUser.GetTenant();
        var spec = new GetPublicationCategoryByIdSpecification(request.Id, tenantId);

        // No match for the id and tenant raises NotFoundException before any ownership check runs.
        var category = await _repository.FirstOrDefaultAsync(spec, cancellationToken);
        if (category is null)
        {
            throw new NotFoundException(_localizer["Publication category not found."]);
        }

        // A blank tenant skips this comparison, so the check only runs when the caller has a
        // tenant.
        if (!string.IsNullOrWhiteSpace(tenantId) && category.TenantId != tenantId)
        {
            throw new UnauthorizedException(_localizer["Access denied."]);
        }

        // Admins skip the operator check; everyone else needs a GUID operator claim equal to the
        // category's OperatorId, or UnauthorizedException is thrown.
        if (!_currentUser.IsInRole("Admin"))
        {
            var currentOperatorId = _currentUser.GetOperatorId();
            if (string.IsNullOrWhiteSpace(currentOperatorId) || !Guid.TryParse(currentOperatorId, out var operatorId))
            {
                throw new UnauthorizedException(_localizer["Operator ID not found."]);
            }

            if (category.OperatorId != operatorId)
            {
                throw new UnauthorizedException(_localizer["Access denied."]);
            }
        }

        await _repository.DeleteAsync(category, cancellationToken);
        // The id is read from the entity just removed, which still holds it in memory.
        return category.Id;
    }
}

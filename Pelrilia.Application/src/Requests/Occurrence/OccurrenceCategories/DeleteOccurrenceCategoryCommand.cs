/*
 * Deletes an occurrence category by Id and returns that Id. The handler loads the category within
 * the current user's tenant. It refuses non-admin users whose operator claim is missing, not a
 * GUID or different from the category's operator. It also refuses a category that still has
 * children, and only then deletes. Because the lookup runs first, a category outside the tenant
 * gets not found before any operator check runs.
 */
using Ardalis.Specification;
using MediatR;
using Microsoft.Extensions.Localization;
using Pelrilia.Application.Common.Exceptions;
using Pelrilia.Application.Common.Interfaces;
using Pelrilia.Application.Common.Persistence;
using Pelrilia.Application.Common.Validation;
using Pelrilia.Domain.Schema;

namespace Pelrilia.Application.Requests.Occurrence.OccurrenceCategories;

public class DeleteOccurrenceCategoryRequest : IRequest<Guid>
{
    public Guid Id { get; set; }

    /// <summary>
    /// Keeps the Id supplied by the caller; the validator rejects Guid.Empty.
    /// </summary>
    public DeleteOccurrenceCategoryRequest(Guid id)
    {
        Id = id;
    }
}

public class DeleteOccurrenceCategoryRequestValidator : CustomValidator<DeleteOccurrenceCategoryRequest>
{
    public DeleteOccurrenceCategoryRequestValidator()
    {
        RuleFor(x => x.Id).NotEmpty().WithMessage("Occurrence category ID is required.");
    }
}

public class DeleteOccurrenceCategoryRequestHandler : IRequestHandler<DeleteOccurrenceCategoryRequest, Guid>
{
    private readonly IRepository<OccurrenceCategory> _repository;
    private readonly ICurrentUser _currentUser;
    private readonly IStringLocalizer<DeleteOccurrenceCategoryRequestHandler> _localizer;

    public DeleteOccurrenceCategoryRequestHandler(
        IRepository<OccurrenceCategory> repository,
        ICurrentUser currentUser,
        IStringLocalizer<DeleteOccurrenceCategoryRequestHandler> localizer)
    {
        _repository = repository;
        _currentUser = currentUser;
        _localizer = localizer;
    }

    public async Task<Guid> Handle(DeleteOccurrenceCategoryRequest request, CancellationToken cancellationToken)
    {
        // Get tenant ID from current user
        var tenantId = _currentUser.GetTenant();
        
        var spec = new GetOccurrenceCategoryByIdSpecification(request.Id, tenantId);
        // The lookup is limited to the tenant, so an Id from another tenant gives the same
        // not-found error as an unknown Id.
        var category = await _repository.FirstOrDefaultAsync(spec, cancellationToken);

        if (category == null)
        {
            throw new NotFoundException(_localizer["Occurrence category not found."]);
        }

        // Authorization check: validate category belongs to current operator (if not admin)
        if (!_currentUser.IsInRole("Admin"))
        {
            var currentUserOperatorId = _currentUser.GetOperatorId();
            if (string.IsNullOrWhiteSpace(currentUserOperatorId) || !Guid.TryParse(currentUserOperatorId, out var operatorId))
            {
                throw new UnauthorizedException(_localizer["Operator ID not found."]);
            }

            if (category.OperatorId != operatorId)
            {
                throw new UnauthorizedException(_localizer["Access denied."]);
            }
        }

        // Check if category has children
        var childSpec = new OccurrenceCategoryHasChildrenSpecification(request.Id);
        // Children are matched on ParentId alone, so any child, active or inactive, blocks the
        // delete and the caller gets a conflict.
        var hasChildren = await _repository.AnyAsync(childSpec, cancellationToken);

        if (hasChildren)
        {
            throw new ConflictException(_localizer["Cannot delete category that has child categories. Please delete or reassign child categories first."]);
        }

        // Runs only after existence, operator and child checks have all passed.
        await _repository.DeleteAsync(category, cancellationToken);
        return category.Id;
    }
}

/// <summary>
/// Matches categories whose ParentId equals the given Id, without a tenant filter; the delete
/// handler uses it with AnyAsync, so only whether a match exists matters.
/// </summary>
public class OccurrenceCategoryHasChildrenSpecification : Specification<OccurrenceCategory>
{
    public OccurrenceCategoryHasChildrenSpecification(Guid parentId)
    {
        Query.Where(c => c.ParentId == parentId);
    }
}

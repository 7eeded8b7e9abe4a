/*
 * Creates an occurrence category and returns the new Id. The validator checks the request's shape
 * first. The handler then checks operator access, confirms the parent exists in the current
 * tenant, picks the next sort position and stores the entity. Non-admin users may only create
 * categories for the operator Id in their own claim, while admins may use any operator. The sort
 * position comes from the highest position already stored for the same tenant and operator, so it
 * depends on the categories that already exist.
 */
using MediatR;
using Microsoft.Extensions.Localization;
using Pelrilia.Application.Common.Exceptions;
using Pelrilia.Application.Common.Persistence;
using Pelrilia.Application.Common.Interfaces;
using Pelrilia.Domain.Schema;

namespace Pelrilia.Application.Requests.Occurrence.OccurrenceCategories;

/// <summary>
/// Carries the new category's fields; IsActive is true when the caller does not set it.
/// </summary>
public class CreateOccurrenceCategoryRequest : IRequest<Guid>
{
    public string Name { get; set; } = null!;
    /// <summary>
    /// A null value makes a root category; a value must name a category in the same tenant and with
    /// the same operator.
    /// </summary>
    public Guid? ParentId { get; set; }
    public Guid OperatorId { get; set; }
    public bool IsActive { get; set; } = true;
}

public class CreateOccurrenceCategoryRequestHandler : IRequestHandler<CreateOccurrenceCategoryRequest, Guid>
{
    private readonly IRepository<OccurrenceCategory> _repository;
    private readonly ICurrentUser _currentUser;
    private readonly IStringLocalizer<CreateOccurrenceCategoryRequestHandler> _localizer;

    public CreateOccurrenceCategoryRequestHandler(
        IRepository<OccurrenceCategory> repository,
        ICurrentUser currentUser,
        IStringLocalizer<CreateOccurrenceCategoryRequestHandler> localizer)
    {
        _repository = repository;
        _currentUser = currentUser;
        _localizer = localizer;
    }

    public async Task<Guid> Handle(CreateOccurrenceCategoryRequest request, CancellationToken cancellationToken)
    {
        // Authorization check: validate operator access
        if (!_currentUser.IsInRole("Admin"))
        {
            // Non-admin users can only create categories for their own operator
            var currentUserOperatorId = _currentUser.GetOperatorId();
            // A missing, blank or non-GUID operator claim is rejected as unauthorized rather than
            // treated as unrestricted.
            if (string.IsNullOrWhiteSpace(currentUserOperatorId) || !Guid.TryParse(currentUserOperatorId, out var operatorId))
            {
                throw new UnauthorizedException(_localizer["Operator ID not found."]);
            }

            // A non-admin's requested operator must equal the claim exactly, so a user cannot
            // create categories under another operator.
            if (request.OperatorId != operatorId)
            {
                throw new UnauthorizedException(_localizer["Access denied."]);
            }
        }

        // Parent category must exist in the same tenant and belong to the same operator
        if (request.ParentId.HasValue)
        {
            var parentSpec = new GetOccurrenceCategoryByIdSpecification(request.ParentId.Value, _currentUser.GetTenant());
            var parent = await _repository.FirstOrDefaultAsync(parentSpec, cancellationToken);
            // A parent that exists in the tenant but belongs to another operator gets the same
            // not-found error as a missing one, so categories never nest across operators.
            if (parent == null || parent.OperatorId != request.OperatorId)
            {
                throw new NotFoundException(_localizer["Parent category not found."]);
            }
        }

        // Auto-generate SortOrder: get max SortOrder within the same operator scope (query 1 row instead of count)
        var maxSortOrderSpec = new MaxSortOrderSpecification(_currentUser.GetTenant(), request.OperatorId);
        var maxSortOrderCategory = await _repository.FirstOrDefaultAsync(maxSortOrderSpec, cancellationToken);
        // One row, sorted by SortOrder descending, gives the current maximum. If the highest
        // stored SortOrder is 7, the new category gets 8; if the operator has no categories yet,
        // it gets 1.
        var sortOrder = maxSortOrderCategory != null ? maxSortOrderCategory.SortOrder + 1 : 1;

        // The constructor takes name, parent and operator; the computed sort order and the
        // requested active flag are set afterwards.
        var category = new OccurrenceCategory(request.Name, request.ParentId, request.OperatorId)
        {
            SortOrder = sortOrder,
            IsActive = request.IsActive
        };
        
        await _repository.AddAsync(category, cancellationToken);
        // The Id is read from the entity after AddAsync has run.
        return category.Id;
    }
}

/// <summary>
/// Runs shape checks before the handler. Its parent rule looks the Id up by Id alone through the
/// read repository; the handler repeats the parent check scoped to tenant and operator.
/// </summary>
public class CreateOccurrenceCategoryRequestValidator : CustomValidator<CreateOccurrenceCategoryRequest>
{
    private readonly IReadRepository<OccurrenceCategory> _repository;

    public CreateOccurrenceCategoryRequestValidator(IReadRepository<OccurrenceCategory> repository)
    {
        _repository = repository;

        RuleFor(x => x.OperatorId)
            .NotEmpty()
            .WithMessage("Operator ID is required.");

        // NotEmpty also rejects null, so ContainsHtmlTags never has to report that case.
        RuleFor(x => x.Name)
            .NotEmpty()
            .MaximumLength(200)
            .WithMessage("Name is required and must be less than 200 characters.");

        // A name such as "a > b" fails here, because any angle bracket counts as a tag.
        RuleFor(x => x.Name)
            .Must(name => !ContainsHtmlTags(name))
            .WithMessage("Name cannot contain HTML tags.");

        RuleFor(x => x.ParentId)
            .MustAsync(async (parentId, cancellationToken) =>
            {
                if (!parentId.HasValue)
                    return true;

                var parent = await _repository.GetByIdAsync(parentId.Value, cancellationToken);
                return parent != null;
            })
            .WithMessage("Parent category does not exist.");
    }

    /// <summary>
    /// Returns false for null or empty input and true if either '&lt;' or '&gt;' appears anywhere
    /// in the value.
    /// </summary>
    private static bool ContainsHtmlTags(string value)
    {
        if (string.IsNullOrEmpty(value))
            return false;
        return value.Contains('<') || value.Contains('>');
    }
}

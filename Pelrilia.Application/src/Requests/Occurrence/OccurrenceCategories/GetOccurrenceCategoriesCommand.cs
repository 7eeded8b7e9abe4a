/*
 * Lists occurrence categories one page at a time. The handler first decides the operator filter
 * from the current user. It builds one specification from the request and the tenant, runs it once
 * for the page of entities and once for the total, then maps the entities to DTOs with Mapster.
 * Non-admin users only ever see their own operator and get an empty page when their operator claim
 * is missing or invalid. Admins may pass any operator or fall back to their own claim.
 */
using Ardalis.Specification;
using FluentValidation;
using MediatR;
using Mapster;
using Pelrilia.Application.Common.Interfaces;
using Pelrilia.Application.Common.Models;
using Pelrilia.Application.Common.Persistence;
using Pelrilia.Application.Common.Validation;
using Pelrilia.Application.Dto;
using Pelrilia.Domain.Schema;

namespace Pelrilia.Application.Requests.Occurrence.OccurrenceCategories;

/// <summary>
/// Pagination fields plus optional filters; each filter left null is skipped by the specification.
/// </summary>
public class GetOccurrenceCategoriesRequest : PaginationFilter, IRequest<PaginationResponse<OccurrenceCategoryDto>>
{
    public Guid? OperatorId { get; set; }
    public Guid? ParentId { get; set; }
    public string? SearchTerm { get; set; }
    public bool? IsActive { get; set; }
}

public class GetOccurrenceCategoriesRequestValidator : CustomValidator<GetOccurrenceCategoriesRequest>
{
    public GetOccurrenceCategoriesRequestValidator()
    {
        // An explicit Guid.Empty is rejected; null is allowed and means no operator filter.
        RuleFor(x => x.OperatorId)
            .Must(id => !id.HasValue || id.Value != Guid.Empty)
            .WithMessage("Operator ID must be a valid GUID if provided.");

        RuleFor(x => x.ParentId)
            .Must(id => !id.HasValue || id.Value != Guid.Empty)
            .WithMessage("Parent ID must be a valid GUID if provided.");

        RuleFor(x => x.PageNumber).GreaterThanOrEqualTo(1);
        // Page size must be between 1 and 100, and page number at least 1, which keeps the Skip
        // value in the specification from going negative.
        RuleFor(x => x.PageSize).GreaterThanOrEqualTo(1).LessThanOrEqualTo(100);
    }
}

public class GetOccurrenceCategoriesRequestHandler : IRequestHandler<GetOccurrenceCategoriesRequest, PaginationResponse<OccurrenceCategoryDto>>
{
    private readonly IReadRepository<OccurrenceCategory> _repository;
    private readonly ICurrentUser _currentUser;

    public GetOccurrenceCategoriesRequestHandler(
        IReadRepository<OccurrenceCategory> repository,
        ICurrentUser currentUser)
    {
        _repository = repository;
        _currentUser = currentUser;
    }

    public async Task<PaginationResponse<OccurrenceCategoryDto>> Handle(GetOccurrenceCategoriesRequest request, CancellationToken cancellationToken)
    {
        if (!_currentUser.IsInRole("Admin"))
        {
            // Non-admin users can only list categories of their own operator
            var currentUserOperatorId = _currentUser.GetOperatorId();
            if (string.IsNullOrWhiteSpace(currentUserOperatorId) || !Guid.TryParse(currentUserOperatorId, out var operatorId))
            {
                // A non-admin user without a usable operator claim gets an empty page with the
                // requested page numbers instead of an exception, unlike the single-item handlers.
                return new PaginationResponse<OccurrenceCategoryDto>(new List<OccurrenceCategoryDto>(), 0, request.PageNumber, request.PageSize);
            }

            // Overwrites any OperatorId sent by the caller, so a non-admin user cannot list
            // another operator's categories by passing its Id.
            request.OperatorId = operatorId;
        }
        // If OperatorId is not provided in query string, use the operator ID from JWT token
        else if (!request.OperatorId.HasValue && !string.IsNullOrEmpty(_currentUser.GetOperatorId()))
        {
            // Only reached for admins who gave no operator. Guid.Parse throws if the claim is
            // present but is not a GUID.
            request.OperatorId = Guid.Parse(_currentUser.GetOperatorId()!);
        }

        var spec = new GetOccurrenceCategoriesSpecification(request, _currentUser.GetTenant());
        
        var categories = await _repository.ListAsync(spec, cancellationToken);
        // Count query uses the same filters as the main query
        var totalCount = await _repository.CountAsync(spec, cancellationToken);

        // Maps the page of entities, which already have Parent and Operator loaded, to DTOs.
        var categoryDtos = categories.Adapt<List<OccurrenceCategoryDto>>();

        return new PaginationResponse<OccurrenceCategoryDto>(categoryDtos, totalCount, request.PageNumber, request.PageSize);
    }
}

public class GetOccurrenceCategoriesSpecification : Specification<OccurrenceCategory>
{
    /// <summary>
    /// Filters are added to the query only when set, on top of the tenant filter that is always
    /// applied.
    /// </summary>
    public GetOccurrenceCategoriesSpecification(GetOccurrenceCategoriesRequest request, string tenantId)
    {
        // Always filter by tenant ID
        Query.Where(c => c.TenantId == tenantId);

        // Guid.Empty is treated the same as no operator.
        if (request.OperatorId.HasValue && request.OperatorId.Value != Guid.Empty)
        {
            Query.Where(c => c.OperatorId == request.OperatorId.Value);
        }

        // A null ParentId adds no parent filter, so the list then mixes root and child categories.
        if (request.ParentId.HasValue)
        {
            Query.Where(c => c.ParentId == request.ParentId.Value);
        }

        if (request.IsActive.HasValue)
        {
            Query.Where(c => c.IsActive == request.IsActive.Value);
        }

        if (!string.IsNullOrEmpty(request.SearchTerm))
        {
            // Both sides are lowercased, so the search is a case-insensitive substring match;
            // "Fire" matches "Wildfire".
            var searchTerm = request.SearchTerm.ToLower();
            Query.Where(c => c.Name.ToLower().Contains(searchTerm));
        }

        Query.Include(c => c.Parent);
        Query.Include(c => c.Operator);
        // Ties on SortOrder are broken by Name, so the order of rows across pages stays stable.
        Query.OrderBy(c => c.SortOrder).ThenBy(c => c.Name);
        // Page 3 with size 20 skips 40 rows and takes the next 20.
        Query.Skip((request.PageNumber - 1) * request.PageSize)
             .Take(request.PageSize);
    }
}

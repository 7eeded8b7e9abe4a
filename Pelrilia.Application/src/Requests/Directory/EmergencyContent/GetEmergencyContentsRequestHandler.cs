/*
 * Validates and serves paged lists of emergency content for the caller's tenant. The validator
 * bounds the page number, page size and language length. The handler builds a filter specification
 * from the tenant and the request's filters, loads every matching row and counts them. It then
 * cuts the requested page in memory and maps it to DTOs. The specification adds only the filters
 * whose values are given.
 */
using Pelrilia.Application.Common.Models;
using Pelrilia.Application.Dto;

namespace Pelrilia.Application.Requests.Directory.EmergencyContent;

public class GetEmergencyContentsRequestValidator : CustomValidator<GetEmergencyContentsRequest>
{
    public GetEmergencyContentsRequestValidator()
    {
        RuleFor(x => x.PageNumber).GreaterThanOrEqualTo(1);
        RuleFor(x => x.PageSize).GreaterThanOrEqualTo(1).LessThanOrEqualTo(100);

        // Lang is checked only when non-empty, so leaving it out passes validation.
        _ = RuleFor(x => x.Lang).MaximumLength(10).When(x => !string.IsNullOrEmpty(x.Lang));
    }
}

public class GetEmergencyContentsRequestHandler(
    IReadRepository<Domain.Schema.EmergencyContent> repository,
    ICurrentUser currentUser)
    : IRequestHandler<GetEmergencyContentsRequest, PaginationResponse<EmergencyContentDto>>
{
    public async Task<PaginationResponse<EmergencyContentDto>> Handle(GetEmergencyContentsRequest request, CancellationToken cancellationToken)
    {
        var tenantId = currentUser.GetTenant()!;

        var spec = new EmergencyContentFilterSpecification(
            tenantId,
            request.OperatorId,
            request.Lang,
            request.IsActive,
            request.Keyword);

        // Get paginated results
        var allItems = await repository.ListAsync(spec, cancellationToken);
        // CountAsync runs the same specification again, so totalCount counts all matches, not just
        // the page.
        var totalCount = await repository.CountAsync(spec, cancellationToken);

        // Paging happens in memory: PageNumber 3 with PageSize 20 skips 40 items and takes up to
        // 20.
        var items = allItems
            .Skip((request.PageNumber - 1) * request.PageSize)
            .Take(request.PageSize)
            .ToList();

        // Map to DTO
        var dtos = items.Adapt<List<EmergencyContentDto>>();

        return new PaginationResponse<EmergencyContentDto>(dtos, totalCount, request.PageNumber, request.PageSize);
    }
}

public class EmergencyContentFilterSpecification : Specification<Domain.Schema.EmergencyContent>
{
    public EmergencyContentFilterSpecification(
        string tenantId,
        Guid? operatorId = null,
        string? lang = null,
        bool? isActive = null,
        string? keyword = null)
    {
        // An empty tenant id adds no tenant filter.
        if (!string.IsNullOrEmpty(tenantId))
        {
            _ = Query.Where(c => c.TenantId == tenantId);
        }

        _ = Query.Include(c => c.Operator);

        if (operatorId.HasValue)
        {
            _ = Query.Where(c => c.OperatorId == operatorId.Value);
        }

        if (!string.IsNullOrEmpty(lang))
        {
            _ = Query.Where(c => c.Lang == lang);
        }

        if (isActive.HasValue)
        {
            _ = Query.Where(c => c.IsActive == isActive.Value);
        }

        if (!string.IsNullOrEmpty(keyword))
        {
            _ = Query.Where(c => c.Title.Contains(keyword));
        }

        // A fixed order by operator, language and title keeps page slices consistent between
        // calls.
        _ = Query.OrderBy(c => c.OperatorId).ThenBy(c => c.Lang).ThenBy(c => c.Title);
    }
}

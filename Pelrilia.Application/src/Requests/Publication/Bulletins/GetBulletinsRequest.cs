/*
 * Paging filter for listing bulletins, with optional operator, enabled-state and keyword filters,
 * where null means no filter. Page numbers start at 1 and page size is limited to 1–100.
 */
namespace Pelrilia.Application.Requests.Publication.Bulletins;

public class GetBulletinsRequest : PaginationFilter, IRequest<PaginationResponse<BulletinDto>>
{
    public Guid? OperatorId { get; set; }
    public bool? IsEnabled { get; set; }
    public string? Keyword { get; set; }
}

public class GetBulletinsRequestValidator : CustomValidator<GetBulletinsRequest>
{
    public GetBulletinsRequestValidator()
    {
        RuleFor(x => x.PageNumber).GreaterThanOrEqualTo(1);
        RuleFor(x => x.PageSize).GreaterThanOrEqualTo(1).LessThanOrEqualTo(100);
    }
}

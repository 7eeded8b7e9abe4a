/*
 * Pages through occurrences. The handler first decides which operator the caller may query and
 * writes it into the request. The specification then turns the request into a filtered page,
 * newest first, with each occurrence's files loaded. The same specification object feeds both the
 * list read and the count, so both use the operator and archive filters chosen here.
 */
namespace Pelrilia.Application.Requests.Occurrence;

public class GetOccurrencesRequest : PaginationFilter, IRequest<PaginationResponse<OccurrenceDto>>
{
    public Guid? OperatorId { get; set; }
    public bool? IsArchived { get; set; }
}

public class GetOccurrencesRequestHandler(IReadRepository<Domain.Schema.Occurrence> repository, ICurrentUser currentUser)
    : IRequestHandler<GetOccurrencesRequest, PaginationResponse<OccurrenceDto>>
{
    public async Task<PaginationResponse<OccurrenceDto>> Handle(GetOccurrencesRequest request, CancellationToken cancellationToken)
    {
        // Non-admins see only their own operator's occurrences; without a usable operator id the
        // list is empty.
        if (!currentUser.IsInRole("Admin"))
        {
            // A non-admin whose operator claim is missing or is not a Guid gets an empty page with
            // a total of zero, not an error.
            if (!Guid.TryParse(currentUser.GetOperatorId(), out var operatorId))
            {
                return new PaginationResponse<OccurrenceDto>(new List<OccurrenceDto>(), 0, request.PageNumber, request.PageSize);
            }

            // Overwrites any operator id sent in the query, so a non-admin can only ever list
            // their own operator's occurrences.
            request.OperatorId = operatorId;
        }
        // As for report types: without an operator in the query, the user's own operator.
        else if (!request.OperatorId.HasValue && !string.IsNullOrEmpty(currentUser.GetOperatorId()))
        {
            // An admin who names no operator is narrowed to their own operator when they have one.
            // An admin with no operator claim and no operator in the query gets every operator's
            // occurrences.
            request.OperatorId = Guid.Parse(currentUser.GetOperatorId()!);
        }

        var spec = new GetOccurrencesSpecification(request);
        var occurrences = await repository.ListAsync(spec, cancellationToken);
        // Counted with the same specification, so the total reflects the operator and archive
        // filters.
        var total = await repository.CountAsync(spec, cancellationToken);
        return new PaginationResponse<OccurrenceDto>(occurrences.Adapt<List<OccurrenceDto>>(), total, request.PageNumber, request.PageSize);
    }
}

public class GetOccurrencesSpecification : Specification<Domain.Schema.Occurrence>
{
    public GetOccurrencesSpecification(GetOccurrencesRequest request)
    {
        if (request.OperatorId.HasValue)
        {
            Query.Where(o => o.OperatorId == request.OperatorId.Value);
        }

        if (request.IsArchived.HasValue)
        {
            Query.Where(o => o.IsArchived == request.IsArchived.Value);
        }

        // Page numbers start at 1: page 1 skips nothing, and page 3 with size 20 skips 40 rows and
        // returns rows 41 to 60, ordered by CreatedOn from newest.
        Query.Include(o => o.Files)
            .OrderByDescending(o => o.CreatedOn)
            .Skip((request.PageNumber - 1) * request.PageSize)
            .Take(request.PageSize);
    }
}

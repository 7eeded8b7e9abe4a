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
        // As for report types: without an operator in the query, the user's own operator.
        if (!request.OperatorId.HasValue && !string.IsNullOrEmpty(currentUser.GetOperatorId()))
        {
            request.OperatorId = Guid.Parse(currentUser.GetOperatorId()!);
        }

        var spec = new GetOccurrencesSpecification(request);
        var occurrences = await repository.ListAsync(spec, cancellationToken);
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

        Query.Include(o => o.Files)
            .OrderByDescending(o => o.CreatedOn)
            .Skip((request.PageNumber - 1) * request.PageSize)
            .Take(request.PageSize);
    }
}

/*
 * Lists bulletins one page at a time. The handler first resolves which operator the caller may
 * see. The specification then filters by tenant, operator, enabled state and title keyword, orders
 * newest first and applies paging. The same specification feeds both ListAsync and CountAsync, and
 * the results are mapped to BulletinDto inside a PaginationResponse.
 */
namespace Pelrilia.Application.Requests.Publication.Bulletins;

public class GetBulletinsSpecification : Specification<Bulletin>
{
    public GetBulletinsSpecification(GetBulletinsRequest request, string tenantId)
    {
        if (!string.IsNullOrEmpty(tenantId))
            Query.Where(b => b.TenantId == tenantId);
        if (request.OperatorId.HasValue)
            Query.Where(b => b.OperatorId == request.OperatorId.Value);
        if (request.IsEnabled.HasValue)
            Query.Where(b => b.IsEnabled == request.IsEnabled.Value);
        if (!string.IsNullOrWhiteSpace(request.Keyword))
        {
            // The keyword is trimmed and lower-cased and matched against the lower-cased title, so
            // "  Annual " finds "Annual Report". Bulletins without a title never match.
            var keyword = request.Keyword.Trim().ToLower();
            Query.Where(b => b.Title != null && b.Title.ToLower().Contains(keyword));
        }

        Query.Include(b => b.Operator);
        Query.OrderByDescending(b => b.CreatedOn);
        // PageNumber 3 with PageSize 20 skips 40 rows and takes the next 20.
        Query.Skip((request.PageNumber - 1) * request.PageSize).Take(request.PageSize);
    }
}

public class GetBulletinsRequestHandler : IRequestHandler<GetBulletinsRequest, PaginationResponse<BulletinDto>>
{
    private readonly IReadRepository<Bulletin> _repository;
    private readonly ICurrentUser _currentUser;

    public GetBulletinsRequestHandler(IReadRepository<Bulletin> repository, ICurrentUser currentUser)
    {
        _repository = repository;
        _currentUser = currentUser;
    }

    public async Task<PaginationResponse<BulletinDto>> Handle(GetBulletinsRequest request, CancellationToken cancellationToken)
    {
        // A non-admin may name only the caller's own operator.
        if (!_currentUser.IsInRole("Admin") && request.OperatorId.HasValue)
        {
            var currentOperatorId = _currentUser.GetOperatorId();
            if (string.IsNullOrWhiteSpace(currentOperatorId) || !Guid.TryParse(currentOperatorId, out var currentOperatorIdGuid))
                throw new UnauthorizedException("Operator ID not found.");
            if (request.OperatorId.Value != currentOperatorIdGuid)
                throw new UnauthorizedException("Access denied.");
        }
        // When no operator is given and the caller has an operator claim, the list is narrowed to
        // that operator, for admins as well.
        if (!request.OperatorId.HasValue && !string.IsNullOrEmpty(_currentUser.GetOperatorId()))
            request.OperatorId = Guid.Parse(_currentUser.GetOperatorId()!);

        var spec = new GetBulletinsSpecification(request, _currentUser.GetTenant()!);
        var bulletins = await _repository.ListAsync(spec, cancellationToken);
        var count = await _repository.CountAsync(spec, cancellationToken);

        return new PaginationResponse<BulletinDto>(bulletins.Adapt<List<BulletinDto>>(), count, request.PageNumber, request.PageSize);
    }
}

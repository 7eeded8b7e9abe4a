/*
 * Loads one bulletin with its Operator, filtered by tenant, and maps it to BulletinDto. A bulletin
 * in another tenant matches nothing, so it raises the same NotFoundException as a missing one.
 */
namespace Pelrilia.Application.Requests.Publication.Bulletins;

public class GetBulletinByIdSpecification : Specification<Bulletin>
{
    public GetBulletinByIdSpecification(Guid id, string tenantId)
    {
        Query.Where(b => b.Id == id);
        // An empty or null tenant adds no tenant filter, so the lookup spans all tenants.
        if (!string.IsNullOrEmpty(tenantId))
            Query.Where(b => b.TenantId == tenantId);
        Query.Include(b => b.Operator);
    }
}

public class GetBulletinByIdRequestHandler : IRequestHandler<GetBulletinByIdRequest, BulletinDto>
{
    private readonly IReadRepository<Bulletin> _repository;
    private readonly ICurrentUser _currentUser;

    public GetBulletinByIdRequestHandler(IReadRepository<Bulletin> repository, ICurrentUser currentUser)
    {
        _repository = repository;
        _currentUser = currentUser;
    }

    public async Task<BulletinDto> Handle(GetBulletinByIdRequest request, CancellationToken cancellationToken)
    {
        var spec = new GetBulletinByIdSpecification(request.Id, _currentUser.GetTenant()!);
        var bulletin = await _repository.FirstOrDefaultAsync(spec, cancellationToken);
        if (bulletin is null)
            throw new NotFoundException("Bulletin not found.");

        // Adapt maps the entity, with Operator loaded by the specification, to BulletinDto.
        return bulletin.Adapt<BulletinDto>();
    }
}

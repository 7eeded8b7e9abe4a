/*
 * Flips a bulletin's enabled flag after the same existence, tenant and operator-ownership checks
 * as deletion, and returns its Id.
 */
namespace Pelrilia.Application.Requests.Publication.Bulletins;

public class ToggleBulletinEnabledRequestHandler : IRequestHandler<ToggleBulletinEnabledRequest, Guid>
{
    private readonly IRepository<Bulletin> _repository;
    private readonly ICurrentUser _currentUser;
    private readonly IStringLocalizer _t;

    public ToggleBulletinEnabledRequestHandler(IRepository<Bulletin> repository, ICurrentUser currentUser, IStringLocalizer<ToggleBulletinEnabledRequestHandler> localizer)
    {
        _repository = repository;
        _currentUser = currentUser;
        _t = localizer;
    }

    public async Task<Guid> Handle(ToggleBulletinEnabledRequest request, CancellationToken cancellationToken)
    {
        var bulletin = await _repository.GetByIdAsync(request.Id, cancellationToken);
        if (bulletin is null)
            throw new NotFoundException(_t["Bulletin not found."]);

        var tenantId = _currentUser.GetTenant();
        // A blank tenant skips this check; otherwise a bulletin from another tenant is refused
        // rather than reported missing.
        if (!string.IsNullOrWhiteSpace(tenantId) && bulletin.TenantId != tenantId)
            throw new UnauthorizedException("Access denied.");

        // Ownership is checked against the stored bulletin's OperatorId, with the caller's claim
        // parsed as a Guid.
        if (!_currentUser.IsInRole("Admin"))
        {
            var userOperatorId = _currentUser.GetOperatorId();
            if (string.IsNullOrWhiteSpace(userOperatorId) || !Guid.TryParse(userOperatorId, out var operatorGuid))
                throw new UnauthorizedException("Operator ID not found.");
            if (bulletin.OperatorId != operatorGuid)
                throw new UnauthorizedException("Access denied.");
        }

        // Each call inverts the current value, so two calls in a row restore the original state;
        // this handler offers no way to set a specific value.
        bulletin.SetEnabled(!bulletin.IsEnabled);
        await _repository.UpdateAsync(bulletin, cancellationToken);
        return bulletin.Id;
    }
}

/*
 * Deletes a bulletin after checking, in order, that it exists, that it belongs to the caller's
 * tenant when one is set, and that a non-admin caller's operator owns it. The stored file is
 * removed first, but a failed removal is only logged as a warning and the database record is still
 * deleted.
 */
namespace Pelrilia.Application.Requests.Publication.Bulletins;

public class DeleteBulletinRequestHandler : IRequestHandler<DeleteBulletinRequest, Guid>
{
    private readonly IRepository<Bulletin> _repository;
    private readonly ICurrentUser _currentUser;
    private readonly IFileStorageService _fileStorage;
    private readonly IStringLocalizer _t;
    private readonly ILogger<DeleteBulletinRequestHandler> _logger;

    public DeleteBulletinRequestHandler(
        IRepository<Bulletin> repository,
        ICurrentUser currentUser,
        IFileStorageService fileStorage,
        IStringLocalizer<DeleteBulletinRequestHandler> localizer,
        ILogger<DeleteBulletinRequestHandler> logger)
    {
        _repository = repository;
        _currentUser = currentUser;
        _fileStorage = fileStorage;
        _t = localizer;
        _logger = logger;
    }

    public async Task<Guid> Handle(DeleteBulletinRequest request, CancellationToken cancellationToken)
    {
        var bulletin = await _repository.GetByIdAsync(request.Id, cancellationToken);
        if (bulletin is null)
            throw new NotFoundException(_t["Bulletin not found."]);

        // A blank tenant skips the tenant comparison entirely.
        var tenantId = _currentUser.GetTenant();
        if (!string.IsNullOrWhiteSpace(tenantId) && bulletin.TenantId != tenantId)
            throw new UnauthorizedException("Access denied.");

        // Non-admins need an operator claim that parses as a Guid equal to the stored bulletin's
        // OperatorId.
        if (!_currentUser.IsInRole("Admin"))
        {
            var userOperatorId = _currentUser.GetOperatorId();
            if (string.IsNullOrWhiteSpace(userOperatorId) || !Guid.TryParse(userOperatorId, out var operatorGuid))
                throw new UnauthorizedException("Operator ID not found.");
            if (bulletin.OperatorId != operatorGuid)
                throw new UnauthorizedException("Access denied.");
        }

        try
        {
            // A storage exception here is caught below, so it never blocks deleting the record.
            await _fileStorage.RemoveAsync(bulletin.FileUrl, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not remove file {Url} for bulletin {Id}", bulletin.FileUrl, bulletin.Id);
        }

        await _repository.DeleteAsync(bulletin, cancellationToken);
        return bulletin.Id;
    }
}

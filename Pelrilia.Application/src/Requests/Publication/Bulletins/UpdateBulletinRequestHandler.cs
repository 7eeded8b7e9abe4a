/*
 * Updates a bulletin in place. The handler loads the bulletin and rejects a missing one or one
 * owned by another tenant; for non-admin users it also requires the caller's operator ID to match
 * the bulletin's. Title and enabled state change only when supplied. A non-empty uploaded file is
 * base64-encoded into a data URL and uploaded first; only on a non-blank result is the old file
 * removed and the bulletin pointed at the new one. The entity is then passed to UpdateAsync and
 * its ID returned.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Pelrilia.Application.Common.Exceptions;
using Pelrilia.Application.Common.FileStorage;
using Pelrilia.Application.Common.Interfaces;
using Pelrilia.Application.Common.Persistence;
using Pelrilia.Domain.Common;
using Pelrilia.Domain.Schema;

namespace Pelrilia.Application.Requests.Publication.Bulletins;

public class UpdateBulletinRequestHandler : IRequestHandler<UpdateBulletinRequest, Guid>
{
    private readonly IRepository<Bulletin> _repository;
    private readonly ICurrentUser _currentUser;
    private readonly IFileStorageService _fileStorage;
    private readonly IStringLocalizer _t;
    private readonly ILogger<UpdateBulletinRequestHandler> _logger;

    public UpdateBulletinRequestHandler(
        IRepository<Bulletin> repository,
        ICurrentUser currentUser,
        IFileStorageService fileStorage,
        IStringLocalizer<UpdateBulletinRequestHandler> localizer,
        ILogger<UpdateBulletinRequestHandler> logger)
    {
        _repository = repository;
        _currentUser = currentUser;
        _fileStorage = fileStorage;
        _t = localizer;
        _logger = logger;
    }

    public async Task<Guid> Handle(UpdateBulletinRequest request, CancellationToken cancellationToken)
    {
        var bulletin = await _repository.GetByIdAsync(request.Id, cancellationToken);
        if (bulletin is null)
        {
            throw new NotFoundException(_t["Bulletin not found."]);
        }

        // A blank tenant skips the tenant check, leaving only the operator check below, which
        // admins bypass.
        var currentTenant = _currentUser.GetTenant();
        if (!string.IsNullOrWhiteSpace(currentTenant) && bulletin.TenantId != currentTenant)
        {
            throw new UnauthorizedException("Access denied.");
        }

        if (!_currentUser.IsInRole("Admin"))
        {
            var operatorIdStr = _currentUser.GetOperatorId();

            // A missing claim, or one that is not a Guid, is refused before any ownership
            // comparison.
            if (string.IsNullOrWhiteSpace(operatorIdStr) || !Guid.TryParse(operatorIdStr, out var operatorId))
            {
                throw new UnauthorizedException("Operator ID not found.");
            }

            if (bulletin.OperatorId != operatorId)
            {
                throw new UnauthorizedException("Access denied.");
            }

            // The parsed operator ID is written back onto the request object.
            request.OperatorId = operatorId;
        }

        if (request.Title != null)
        {
            bulletin.Update(request.Title);
        }

        if (request.IsEnabled.HasValue)
        {
            bulletin.SetEnabled(request.IsEnabled.Value);
        }

        // A zero-length file counts as no file, so the current PDF is kept.
        if (request.File != null && request.File.Length > 0)
        {
            var newFileUrl = await UploadPdfAsync(request.File, cancellationToken);
            
            // An empty URL leaves the bulletin with its old file.
            if (!string.IsNullOrWhiteSpace(newFileUrl))
            {
                // Remove the old file before saving the new one, and after confirming
                // the new upload succeeded.
                try
                {
                    // A removal failure is logged as a warning and not rethrown, so the bulletin
                    // still switches to the new file and the old one may stay in storage.
                    await _fileStorage.RemoveAsync(bulletin.FileUrl, cancellationToken);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Could not remove old file {Url}", bulletin.FileUrl);
                }

                // The content type falls back to application/pdf when the upload supplies none.
                bulletin.Update(
                    fileName: request.File.FileName,
                    fileUrl: newFileUrl,
                    fileSize: request.File.Length,
                    contentType: request.File.ContentType ?? "application/pdf");
            }
        }

        await _repository.UpdateAsync(bulletin, cancellationToken);

        return bulletin.Id;
    }

    /// <summary>
    /// Sends the file as a data URL; any failure is logged and then rethrown.
    /// </summary>
    private async Task<string> UploadPdfAsync(IFormFile file, CancellationToken cancellationToken)
    {
        try
        {
            await using var stream = file.OpenReadStream();
            using var ms = new MemoryStream();
            await stream.CopyToAsync(ms, cancellationToken);
            // The whole file is buffered in memory, and base64 grows it by a third: a 3 MB PDF
            // becomes about 4 MB of text.
            var base64 = Convert.ToBase64String(ms.ToArray());
            var dataUrl = $"data:{file.ContentType};base64,{base64}";
            
            var uploadRequest = new FileUploadRequest
            {
                Name = file.FileName,
                Extension = Path.GetExtension(file.FileName),
                Data = dataUrl
            };

            // FileType.PDF is passed whatever the file's actual type, since this handler checks
            // neither the extension nor the content.
            return await _fileStorage.UploadAsync<Bulletin>(uploadRequest, FileType.PDF, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error uploading PDF {FileName}", file.FileName);
            throw;
        }
    }
}

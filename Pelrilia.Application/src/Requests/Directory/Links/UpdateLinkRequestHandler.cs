/*
 * Applies a partial update to an operator link. The handler loads the link and requires it to
 * belong to the caller's tenant. For users outside the Admin role, it must also belong to the
 * operator in their claim. The handler then uploads a new icon if one is supplied, passes the
 * request values to the entity's Update method and saves through the repository. Authorization
 * runs before the upload, so a rejected request stores no file.
 */
using MediatR;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Localization;
using System.Threading;
using System.Threading.Tasks;
using Pelrilia.Application.Common.Exceptions;
using Pelrilia.Application.Common.FileStorage;
using Pelrilia.Application.Common.Interfaces;
using Pelrilia.Application.Common.Persistence;
using Pelrilia.Domain.Common;
using Pelrilia.Domain.Schema;

namespace Pelrilia.Application.Requests.Directory.Links;

public class UpdateLinkRequestHandler : IRequestHandler<UpdateLinkRequest>
{
    private readonly IRepository<OperatorLink> _repository;
    private readonly ICurrentUser _currentUser;
    private readonly IStringLocalizer<UpdateLinkRequestHandler> _localizer;
    private readonly IFileStorageService _fileStorage;

    public UpdateLinkRequestHandler(
        IRepository<OperatorLink> repository,
        ICurrentUser currentUser,
        IStringLocalizer<UpdateLinkRequestHandler> localizer,
        IFileStorageService fileStorage)
    {
        _repository = repository;
        _currentUser = currentUser;
        _localizer = localizer;
        _fileStorage = fileStorage;
    }

    public async Task Handle(UpdateLinkRequest request, CancellationToken cancellationToken)
    {
        // Get current user's tenant ID
        var tenantId = _currentUser.GetTenant();

        // Fetch the link
        var link = await _repository.GetByIdAsync(request.Id, cancellationToken)
            ?? throw new NotFoundException(_localizer["Link not found."]);

        // Validate the link belongs to the tenant
        if (link.TenantId != tenantId)
        {
            throw new UnauthorizedException(_localizer["Access denied."]);
        }

        // For non-Admin users, validate the link belongs to their operator
        if (!_currentUser.IsInRole("Admin"))
        {
            // Get current user's operator ID from claims
            var operatorIdClaim = _currentUser.GetOperatorId();
            // A missing, blank or non-Guid claim is treated as unauthorized rather than compared.
            if (string.IsNullOrWhiteSpace(operatorIdClaim) || !Guid.TryParse(operatorIdClaim, out var userOperatorId))
            {
                throw new UnauthorizedException(_localizer["Operator ID not found."]);
            }

            if (link.OperatorId != userOperatorId)
            {
                throw new UnauthorizedException(_localizer["Access denied."]);
            }
        }

        // Upload new icon if provided, otherwise keep existing icon
        string? iconUrl = null;
        if (request.Icon != null)
        {
            iconUrl = await UploadImageAsync<OperatorLink>(request.Icon, cancellationToken);
        }

        // Without a new icon the existing IconUrl is reused, so Update receives either the stored
        // value or the fresh upload result.
        string finalIconUrl = iconUrl ?? link.IconUrl;

        // Update the link
        link.Update(
            request.Title,
            request.Url,
            request.Description,
            finalIconUrl,
            request.Category,
            request.OpensInApp,
            false,
            request.IsActive,
            null);

        // Persist changes
        await _repository.UpdateAsync(link, cancellationToken);
    }

    /// <summary>
    /// Copies the whole upload into memory, encodes it as a base64 data URI prefixed with the
    /// file's content type, and hands it to the storage service as an image. The string the service
    /// returns becomes the link's icon URL. T is only forwarded to UploadAsync.
    /// </summary>
    private async Task<string> UploadImageAsync<T>(IFormFile file, CancellationToken cancellationToken) where T : class
    {
        // The stream is disposed in the finally block even if copying or uploading throws.
        Stream stream = file.OpenReadStream();
        try
        {
            using (var memoryStream = new MemoryStream())
            {
                await stream.CopyToAsync(memoryStream, cancellationToken);
                byte[] fileBytes = memoryStream.ToArray();
                string base64String = Convert.ToBase64String(fileBytes);
                string dataUri = $"data:{file.ContentType};base64,{base64String}";

                // Extension keeps the leading dot from Path.GetExtension, for example .png.
                FileUploadRequest uploadRequest = new FileUploadRequest()
                {
                    Name = file.FileName,
                    Extension = Path.GetExtension(file.FileName),
                    Data = dataUri
                };

                return await _fileStorage.UploadAsync<T>(uploadRequest, FileType.Image, cancellationToken);
            }
        }
        finally
        {
            if (stream != null)
            {
                await stream.DisposeAsync();
            }
        }
    }
}

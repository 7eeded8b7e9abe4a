/*
 * Applies a contact update. It loads the contact by Id and confirms it belongs to the caller's
 * tenant and, for non-Admin users, to the caller's operator. It then uploads a new icon if one was
 * sent, passes all request fields to the domain Update method and saves the contact through the
 * repository. A missing contact raises NotFoundException, and an ownership mismatch raises
 * UnauthorizedException before anything is uploaded or written.
 */
using MediatR;
using Microsoft.Extensions.Localization;
using Pelrilia.Application.Common.Exceptions;
using Pelrilia.Application.Common.FileStorage;
using Pelrilia.Application.Common.Interfaces;
using Pelrilia.Application.Common.Persistence;
using Pelrilia.Domain;
using Pelrilia.Domain.Schema;

namespace Pelrilia.Application.Requests.Directory.Contacts;

public class UpdateContactRequestHandler : IRequestHandler<UpdateContactRequest>
{
    private readonly IRepository<OperatorContact> _repository;
    private readonly ICurrentUser _currentUser;
    private readonly IStringLocalizer<UpdateContactRequestHandler> _localizer;
    private readonly IFileStorageService _fileStorage;

    public UpdateContactRequestHandler(
        IRepository<OperatorContact> repository,
        ICurrentUser currentUser,
        IStringLocalizer<UpdateContactRequestHandler> localizer,
        IFileStorageService fileStorage)
    {
        _repository = repository;
        _currentUser = currentUser;
        _localizer = localizer;
        _fileStorage = fileStorage;
    }

    public async Task Handle(UpdateContactRequest request, CancellationToken cancellationToken)
    {
        var tenantId = _currentUser.GetTenant();
        var contact = await _repository.GetByIdAsync(request.Id, cancellationToken)
            ?? throw new NotFoundException(_localizer["Contact not found."]);

        if (contact.TenantId != tenantId)
        {
            throw new UnauthorizedException(_localizer["Access denied."]);
        }

        // Admins skip the operator check. Other users need an operator id that parses as a Guid
        // and equals the contact's OperatorId.
        if (!_currentUser.IsInRole("Admin"))
        {
            var operatorId = _currentUser.GetOperatorId();
            if (string.IsNullOrWhiteSpace(operatorId) || !Guid.TryParse(operatorId, out var parsedOperatorId))
            {
                throw new UnauthorizedException(_localizer["Operator ID not found."]);
            }

            if (contact.OperatorId != parsedOperatorId)
            {
                throw new UnauthorizedException(_localizer["Access denied."]);
            }
        }

        // The icon is uploaded only after the access checks pass, so a rejected request stores no
        // file.
        string? iconUrl = null;
        if (request.Icon != null)
        {
            iconUrl = await UploadImageAsync<OperatorContact>(request.Icon, cancellationToken);
        }

        // Without a new icon the stored IconUrl is passed back, which keeps the current icon. The
        // other fields go through exactly as sent, nulls included.
        contact.Update(
            name: request.Name,
            shortLabel: request.ShortLabel,
            phone: request.Phone,
            phoneSecondary: request.PhoneSecondary,
            email: request.Email,
            category: request.Category,
            department: request.Department,
            title: request.Title,
            notes: request.Notes,
            iconUrl: iconUrl ?? contact.IconUrl,
            gridPosition: request.GridPosition,
            sortOrder: request.SortOrder);

        await _repository.UpdateAsync(contact, cancellationToken);
    }

    /// <summary>
    /// Reads the whole file into memory and wraps it as a data URI, so a PNG becomes
    /// "data:image/png;base64,...". It then hands the data to the file storage service as an Image,
    /// with the file name and its extension, and the returned string becomes the icon URL.
    /// </summary>
    private async Task<string> UploadImageAsync<T>(Microsoft.AspNetCore.Http.IFormFile file, CancellationToken cancellationToken)
        where T : class
    {
        await using var fileStream = file.OpenReadStream();
        using var ms = new MemoryStream();
        await fileStream.CopyToAsync(ms, cancellationToken);
        var base64Data = Convert.ToBase64String(ms.ToArray());
        var data = $"data:{file.ContentType};base64,{base64Data}";
        var request = new FileUploadRequest
        {
            Name = file.FileName,
            Extension = Path.GetExtension(file.FileName),
            Data = data
        };

        return await _fileStorage.UploadAsync<T>(request, Domain.Common.FileType.Image, cancellationToken);
    }
}

/*
 * Creates an operator from a request. It first uploads any supplied logo and background images,
 * then saves the entity with its branding and mobile settings. Each image goes through
 * UploadImageAsync, which turns the form file into a base64 data URL, hands it to the file storage
 * service, and returns the stored location that the entity keeps. After the operator is added, a
 * default role is set up for its Id, and that Id is the request's result. A case-insensitive
 * lookup specification by operator code sits alongside the handler.
 */
using System.Data;
using Ardalis.Specification;
using MediatR;
using Pelrilia.Application.Common.FileStorage;
using Pelrilia.Application.Common.Interfaces;
using Pelrilia.Application.Common.Persistence;
using Pelrilia.Domain.Schema;
using FluentValidation;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Localization;
using Pelrilia.Application.Common.Validation;
using Pelrilia.Application.Common.Exceptions;
using Pelrilia.Domain.Common;

namespace Pelrilia.Application.Requests.Operators;

public class CreateOperatorRequestHandler : IRequestHandler<CreateOperatorRequest, Guid>
{
    private readonly IRepository<Operator> _repository;
    private readonly IFileStorageService _fileStorage;
    private readonly IOperatorDefaultRoleService _operatorDefaultRoleService;
    private readonly IStringLocalizer<CreateOperatorRequestHandler> _localizer;

    public CreateOperatorRequestHandler(
        IRepository<Operator> repository,
        IFileStorageService fileStorage,
        IOperatorDefaultRoleService operatorDefaultRoleService,
        IStringLocalizer<CreateOperatorRequestHandler> localizer)
    {
        _repository = repository;
        _fileStorage = fileStorage;
        _operatorDefaultRoleService = operatorDefaultRoleService;
        _localizer = localizer;
    }

    public async Task<Guid> Handle(CreateOperatorRequest request, CancellationToken cancellationToken)
    {
        // Upload logo using IFormFile directly (converts to base64)
        string? logoUrl = null;
        if (request.Logo != null)
        {
            // Each image is uploaded only when supplied, and an absent one leaves its URL null.
            // All uploads finish before the entity is built, so a failing upload ends the request
            // before anything is added.
            logoUrl = await UploadImageAsync<Operator>(request.Logo, cancellationToken);
        }

        string? mobileBackgroundUrl = null;
        if (request.MobileBackground != null)
        {
            mobileBackgroundUrl = await UploadImageAsync<Operator>(request.MobileBackground, cancellationToken);
        }

        string? tabletBackgroundUrl = null;
        if (request.TabletBackground != null)
        {
            tabletBackgroundUrl = await UploadImageAsync<Operator>(request.TabletBackground, cancellationToken);
        }

        // Create operator
        var entity = new Operator(
            name: request.Name,
            code: request.Code,
            country: request.Country,
            timezone: request.Timezone,
            email: request.Email);

        // Set additional properties including colors, tagline, and subscription plan
        entity.Update(
            logoUrl: logoUrl,
            mobileBackgroundUrl: mobileBackgroundUrl,
            tabletBackgroundUrl: tabletBackgroundUrl,
            primaryColor: request.PrimaryColor,
            secondaryColor: request.SecondaryColor,
            accentColor: request.AccentColor,
            tagline: request.Tagline,
            subscriptionPlanId: request.SubscriptionPlanId,
            documentDownloadEnabled: request.DocumentDownloadEnabled,
            mobileTabLabelPublications: request.MobileTabLabelPublications,
            mobileTabLabelEmergency: request.MobileTabLabelEmergency,
            mobileTabLabelContacts: request.MobileTabLabelContacts,
            mobileTabLabelLinks: request.MobileTabLabelLinks,
            mobileTabLabelTrainings: request.MobileTabLabelTrainings,
            mobileTabLabelForms: request.MobileTabLabelForms,
            mobileTabLabelBulletins: request.MobileTabLabelBulletins,
            mobileTabLabelExtra: request.MobileTabLabelExtra);

        await _repository.AddAsync(entity, cancellationToken);

        // Runs only after AddAsync completes, and takes the Id of the operator just added.
        await _operatorDefaultRoleService.EnsureDefaultRoleAsync(entity.Id, cancellationToken);

        return entity.Id;
    }

    private async Task<string> UploadImageAsync<T>(IFormFile file, CancellationToken cancellationToken) where T : class
    {
        // The whole file is buffered in memory before encoding, so a 3 MB image becomes roughly 4
        // MB of base64 text inside a data URL of the form "data:image/png;base64,...".
        await using var stream = file.OpenReadStream();
        using var memoryStream = new MemoryStream();
        await stream.CopyToAsync(memoryStream, cancellationToken);
        var base64 = Convert.ToBase64String(memoryStream.ToArray());
        var dataUrl = $"data:{file.ContentType};base64,{base64}";

        // Extension comes from the file name, so "logo.png" gives ".png" and a name without a dot
        // gives an empty string.
        var uploadRequest = new FileUploadRequest
        {
            Name = file.FileName,
            Extension = Path.GetExtension(file.FileName),
            Data = dataUrl
        };

        // The generic type is passed through to the storage service, and the returned string is
        // what the handler stores as the image URL.
        return await _fileStorage.UploadAsync<T>(uploadRequest, Domain.Common.FileType.Image, cancellationToken);
    }
}

public class OperatorByCodeSpecification : Specification<Operator>, ISingleResultSpecification<Operator>
{
    /// <summary>
    /// Both sides are lowered before comparing, so a code "ABC" matches a stored "abc".
    /// </summary>
    public OperatorByCodeSpecification(string code) =>
        Query.Where(o => o.Code.ToLower() == code.ToLower());
}

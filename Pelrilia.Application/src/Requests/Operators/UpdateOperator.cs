/*
 * Defines the request to edit an operator, its validation, the handler that applies it and a
 * lookup used for code uniqueness. The validator bounds text lengths and checks image file
 * extensions. It also asks the repository, through the code-matching specification, whether
 * another operator already uses the requested code. The handler loads the operator and checks it
 * belongs to the caller's tenant. It then replaces or keeps the logo and background images in file
 * storage, passes the request values to the entity and saves it.
 */
using Microsoft.AspNetCore.Http;
using MediatR;
using Pelrilia.Application.Common.Exceptions;
using Pelrilia.Application.Common.FileStorage;
using Pelrilia.Application.Common.Interfaces;
using Pelrilia.Application.Common.Persistence;
using Pelrilia.Application.Common.Specification;
using Pelrilia.Application.Common.Validation;
using Pelrilia.Domain.Common;
using Pelrilia.Domain.Schema;
using Microsoft.Extensions.Localization;

namespace Pelrilia.Application.Requests.Operators;

public class UpdateOperatorRequest : IRequest
{
    public Guid Id { get; set; }
    public string? Name { get; set; }
    public string? Code { get; set; }
    public string? Email { get; set; }
    public string? Country { get; set; }
    public string? Timezone { get; set; }
    /// <summary>
    /// A null file leaves the stored image in place, except that DeleteLogo still clears the logo.
    /// </summary>
    public IFormFile? Logo { get; set; }
    public IFormFile? MobileBackground { get; set; }
    public IFormFile? TabletBackground { get; set; }
    /// <summary>
    /// When true, the stored logo is removed and any Logo file sent alongside is not uploaded.
    /// </summary>
    public bool DeleteLogo { get; set; }
    public string? PrimaryColor { get; set; }
    public string? SecondaryColor { get; set; }
    public string? AccentColor { get; set; }
    public string? Tagline { get; set; }
    public Guid? SubscriptionPlanId { get; set; }
    public bool? DocumentDownloadEnabled { get; set; }
    public string? MobileTabLabelPublications { get; set; }
    public string? MobileTabLabelEmergency { get; set; }
    public string? MobileTabLabelContacts { get; set; }
    public string? MobileTabLabelLinks { get; set; }
    public string? MobileTabLabelTrainings { get; set; }
    public string? MobileTabLabelForms { get; set; }
    public string? MobileTabLabelBulletins { get; set; }
    public string? MobileTabLabelExtra { get; set; }
}

public class UpdateOperatorRequestValidator : CustomValidator<UpdateOperatorRequest>
{
    private readonly IReadRepository<Operator> _repository;

    public UpdateOperatorRequestValidator(IReadRepository<Operator> repository)
    {
        _repository = repository;

        RuleFor(x => x.Id)
            .NotEmpty()
            .WithMessage("Operator ID is required.")
            .Must(id => id != Guid.Empty)
            .WithMessage("Operator ID must be a valid GUID.");

        RuleFor(x => x.Name)
            .MaximumLength(200)
            .When(x => !string.IsNullOrEmpty(x.Name));

        // The When condition covers the whole chain, so both the length limit and the asynchronous
        // uniqueness lookup run only for a non-empty code.
        RuleFor(x => x.Code)
            .MaximumLength(20)
            .MustAsync(BeUniqueCode)
            .WithMessage("An operator with this code already exists.")
            .When(x => !string.IsNullOrEmpty(x.Code));

        RuleFor(x => x.Country)
            .MaximumLength(100)
            .When(x => !string.IsNullOrEmpty(x.Country));

        RuleFor(x => x.Timezone)
            .MaximumLength(100)
            .When(x => !string.IsNullOrEmpty(x.Timezone));

        RuleFor(x => x.Email)
            .MaximumLength(256)
            .EmailAddress()
            .When(x => !string.IsNullOrEmpty(x.Email));

        RuleFor(x => x.Logo)
            .Must(HasValidImageExtension)
            .WithMessage("Logo must be a JPG or PNG image.")
            .When(x => x.Logo is not null);

        RuleFor(x => x.MobileBackground)
            .Must(HasValidImageExtension)
            .WithMessage("Mobile background must be a JPG or PNG image.")
            .When(x => x.MobileBackground is not null);

        RuleFor(x => x.TabletBackground)
            .Must(HasValidImageExtension)
            .WithMessage("Tablet background must be a JPG or PNG image.")
            .When(x => x.TabletBackground is not null);

        RuleFor(x => x.PrimaryColor)
            .MaximumLength(20)
            .When(x => !string.IsNullOrEmpty(x.PrimaryColor));

        RuleFor(x => x.SecondaryColor)
            .MaximumLength(20)
            .When(x => !string.IsNullOrEmpty(x.SecondaryColor));

        RuleFor(x => x.AccentColor)
            .MaximumLength(20)
            .When(x => !string.IsNullOrEmpty(x.AccentColor));

        RuleFor(x => x.Tagline)
            .MaximumLength(500)
            .When(x => !string.IsNullOrEmpty(x.Tagline));

        // Tab labels use a null check rather than an emptiness check, so an empty label is still
        // validated, and it always passes the length limit.
        RuleFor(x => x.MobileTabLabelPublications)
            .MaximumLength(100)
            .When(x => x.MobileTabLabelPublications is not null);

        RuleFor(x => x.MobileTabLabelEmergency)
            .MaximumLength(100)
            .When(x => x.MobileTabLabelEmergency is not null);

        RuleFor(x => x.MobileTabLabelContacts)
            .MaximumLength(100)
            .When(x => x.MobileTabLabelContacts is not null);

        RuleFor(x => x.MobileTabLabelLinks)
            .MaximumLength(100)
            .When(x => x.MobileTabLabelLinks is not null);

        RuleFor(x => x.MobileTabLabelTrainings)
            .MaximumLength(100)
            .When(x => x.MobileTabLabelTrainings is not null);

        RuleFor(x => x.MobileTabLabelForms)
            .MaximumLength(100)
            .When(x => x.MobileTabLabelForms is not null);

        RuleFor(x => x.MobileTabLabelBulletins)
            .MaximumLength(100)
            .When(x => x.MobileTabLabelBulletins is not null);

        RuleFor(x => x.MobileTabLabelExtra)
            .MaximumLength(100)
            .When(x => x.MobileTabLabelExtra is not null);
    }

    /// <summary>
    /// Passes when no other operator has the same code ignoring case. The operator being updated is
    /// excluded, so resubmitting its own code, e.g. "abc" for a stored "ABC", is allowed.
    /// </summary>
    private async Task<bool> BeUniqueCode(UpdateOperatorRequest request, string code, CancellationToken cancellationToken)
    {
        var spec = new OperatorByCodeExcludingIdSpecification(code, request.Id);
        return await _repository.FirstOrDefaultAsync(spec, cancellationToken) is null;
    }

    /// <summary>
    /// Accepts only .jpg, .jpeg and .png in any letter case. "Logo.PNG" gives ".PNG", which is
    /// lowered to ".png" and accepted. "logo" has no extension and "logo.gif" is outside the set,
    /// so both fail. A null file passes, leaving absence to the When guards.
    /// </summary>
    private static bool HasValidImageExtension(IFormFile? file)
    {
        if (file is null)
        {
            return true;
        }

        var ext = Path.GetExtension(file.FileName);
        if (string.IsNullOrWhiteSpace(ext))
        {
            return false;
        }

        ext = ext.StartsWith('.') ? ext.ToLowerInvariant() : $".{ext.ToLowerInvariant()}";
        return ext is ".jpg" or ".jpeg" or ".png";
    }
}

public class UpdateOperatorRequestHandler : IRequestHandler<UpdateOperatorRequest>
{
    private readonly IRepository<Operator> _repository;
    private readonly IFileStorageService _fileStorage;
    private readonly ICurrentUser _currentUser;
    private readonly IStringLocalizer<UpdateOperatorRequestHandler> _localizer;

    public UpdateOperatorRequestHandler(
        IRepository<Operator> repository,
        IFileStorageService fileStorage,
        ICurrentUser currentUser,
        IStringLocalizer<UpdateOperatorRequestHandler> localizer)
    {
        _repository = repository;
        _fileStorage = fileStorage;
        _currentUser = currentUser;
        _localizer = localizer;
    }

    public async Task Handle(UpdateOperatorRequest request, CancellationToken cancellationToken)
    {
        // An empty tenant skips the ownership check below; otherwise the operator must belong to
        // the caller's tenant. This is checked before any file is touched, so a refused request
        // leaves storage unchanged.
        var tenantId = _currentUser.GetTenant();

        var entity = await _repository.GetByIdAsync(request.Id, cancellationToken)
            ?? throw new NotFoundException(_localizer["Operator not found."]);

        if (!string.IsNullOrEmpty(tenantId) && entity.TenantId != tenantId)
        {
            throw new ForbiddenException(_localizer["Access denied."]);
        }

        var logoUrl = entity.LogoUrl;
        // DeleteLogo takes precedence over a new Logo, and when neither is given the current logo
        // URL is kept. In the replacing branch the old file is removed before the new one is
        // stored.
        if (request.DeleteLogo)
        {
            await _fileStorage.RemoveAsync(entity.LogoUrl, cancellationToken);
            logoUrl = null;
        }
        else if (request.Logo is not null)
        {
            await _fileStorage.RemoveAsync(entity.LogoUrl, cancellationToken);
            logoUrl = await UploadImageAsync(request.Logo, cancellationToken);
        }

        // When no new file is sent, the stored background URL is kept, like the logo.
        string? mobileBackgroundUrl = null;
        if (request.MobileBackground is not null)
        {
            await _fileStorage.RemoveAsync(entity.MobileBackgroundUrl, cancellationToken);
            mobileBackgroundUrl = await UploadImageAsync(request.MobileBackground, cancellationToken);
        }
        else
        {
            mobileBackgroundUrl = entity.MobileBackgroundUrl;
        }

        // Same keep-when-absent rule as the mobile background.
        string? tabletBackgroundUrl;
        if (request.TabletBackground is not null)
        {
            await _fileStorage.RemoveAsync(entity.TabletBackgroundUrl, cancellationToken);
            tabletBackgroundUrl = await UploadImageAsync(request.TabletBackground, cancellationToken);
        }
        else
        {
            tabletBackgroundUrl = entity.TabletBackgroundUrl;
        }

        // Every request field is handed over, null ones included; how a null is treated is decided
        // by the entity's Update.
        entity.Update(
            request.Name,
            request.Code,
            request.Country,
            request.Timezone,
            request.Email,
            logoUrl,
            mobileBackgroundUrl,
            tabletBackgroundUrl,
            request.PrimaryColor,
            request.SecondaryColor,
            request.AccentColor,
            request.Tagline,
            request.SubscriptionPlanId,
            request.DocumentDownloadEnabled,
            request.MobileTabLabelPublications,
            request.MobileTabLabelEmergency,
            request.MobileTabLabelContacts,
            request.MobileTabLabelLinks,
            request.MobileTabLabelTrainings,
            request.MobileTabLabelForms,
            request.MobileTabLabelBulletins,
            request.MobileTabLabelExtra);

        // The background URLs are assigned again after Update, so the entity ends up holding
        // exactly the values chosen above.
        entity.MobileBackgroundUrl = mobileBackgroundUrl;
        entity.TabletBackgroundUrl = tabletBackgroundUrl;

        await _repository.UpdateAsync(entity, cancellationToken);
    }

    /// <summary>
    /// Reads the entire upload into memory and wraps it as a data URI built from the declared
    /// content type, e.g. "data:image/png;base64,..." for a PNG. The URI is sent to storage with
    /// the file name and its dotted extension, and the returned string is used as the image's URL.
    /// </summary>
    private async Task<string> UploadImageAsync(IFormFile file, CancellationToken cancellationToken)
    {
        await using var stream = file.OpenReadStream();
        using var ms = new MemoryStream();
        await stream.CopyToAsync(ms, cancellationToken);
        var base64 = Convert.ToBase64String(ms.ToArray());
        var dataUri = $"data:{file.ContentType};base64,{base64}";

        var uploadRequest = new FileUploadRequest
        {
            Name = file.FileName,
            Extension = Path.GetExtension(file.FileName),
            Data = dataUri
        };

        return await _fileStorage.UploadAsync<Operator>(uploadRequest, FileType.Image, cancellationToken);
    }
}

/// <summary>
/// Matches an operator whose code equals the given one after lowering both sides, skipping the
/// operator with the excluded id. The validator uses it to detect a code already taken by someone
/// else.
/// </summary>
public class OperatorByCodeExcludingIdSpecification : Specification<Operator>, ISingleResultSpecification<Operator>
{
    public OperatorByCodeExcludingIdSpecification(string code, Guid excludeId)
    {
        Query.Where(o => o.Code.ToLower() == code.ToLower() && o.Id != excludeId);
    }
}

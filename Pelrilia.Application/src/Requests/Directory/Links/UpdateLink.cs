/*
 * Defines the partial-update request for an operator link and its validation. Every field except
 * Id is optional, and each rule runs only when its field is present, so an omitted field passes
 * validation. The URL must be absolute with an http or https scheme. An icon file is accepted only
 * with a jpg, jpeg or png extension on its file name.
 */
using FluentValidation;
using MediatR;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Localization;
using System.IO;
using Pelrilia.Application.Common.Exceptions;
using Pelrilia.Application.Common.FileStorage;
using Pelrilia.Application.Common.Interfaces;
using Pelrilia.Application.Common.Persistence;
using Pelrilia.Application.Common.Validation;
using Pelrilia.Domain.Common;
using Pelrilia.Domain.Schema;

namespace Pelrilia.Application.Requests.Directory.Links;

public class UpdateLinkRequest : IRequest
{
    public Guid Id { get; set; }
    public string? Title { get; set; }
    public string? Url { get; set; }
    public string? Description { get; set; }
    public IFormFile? Icon { get; set; }
    public string? Category { get; set; }
    public bool? OpensInApp { get; set; }
    public bool? IsActive { get; set; }
}

public class UpdateLinkRequestValidator : CustomValidator<UpdateLinkRequest>
{
    public UpdateLinkRequestValidator()
    {
        RuleFor(x => x.Id)
            .NotEmpty().WithMessage("Link ID is required.");

        RuleFor(x => x.Title)
            .MaximumLength(200)
            .When(x => !string.IsNullOrEmpty(x.Title));

        // WithMessage here replaces only the Must rule's message; the length rule keeps its
        // default text.
        RuleFor(x => x.Url)
            .MaximumLength(2000)
            .Must(BeValidUrl).WithMessage("URL must be a valid HTTP or HTTPS URL.")
            .When(x => !string.IsNullOrEmpty(x.Url));

        RuleFor(x => x.Description)
            .MaximumLength(500)
            .When(x => !string.IsNullOrEmpty(x.Description));

        RuleFor(x => x.Icon)
            .Must(HasValidImageExtension).WithMessage("Icon must be a JPG or PNG image.")
            .When(x => x.Icon != null);

        RuleFor(x => x.Category)
            .MaximumLength(100)
            .When(x => !string.IsNullOrEmpty(x.Category));
    }

    private static bool BeValidUrl(string? url)
    {
        if (string.IsNullOrEmpty(url)) 
            return false;
            
        // Relative paths and strings that do not parse as absolute URIs fail here, and an ftp
        // scheme fails at the next check.
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri))
            return false;
            
        return uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps;
    }

    private static bool HasValidImageExtension(IFormFile? file)
    {
        if (file == null) 
            return true;
        var extension = file.FileName;
        var ext = Path.GetExtension(extension);
        if (string.IsNullOrWhiteSpace(ext))
            return false;

        // Extensions are compared in lower case, so a file named logo.PNG yields .png and passes,
        // while a name with no extension has already failed above.
        ext = ext.StartsWith('.') ? ext.ToLowerInvariant() : "." + ext.ToLowerInvariant();
        return ext is ".jpg" or ".jpeg" or ".png";
    }
}

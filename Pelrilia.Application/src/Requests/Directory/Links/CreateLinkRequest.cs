/*
 * Describes the input for creating an operator link and the FluentValidation rules it must
 * satisfy. The request type answers with a Guid. Optional text fields are length-checked only when
 * present. The icon is judged by the extension of its file name, and the URL must be an absolute
 * http or https address.
 */
using System.Text.Json.Serialization;
using FluentValidation;
using MediatR;
using Microsoft.AspNetCore.Http;
using Pelrilia.Application.Common.Validation;
using Pelrilia.Domain.Schema;
using Pelrilia.Application.Common.Persistence;

namespace Pelrilia.Application.Requests.Directory.Links;

public class CreateLinkRequest : IRequest<Guid>
{
    /// <summary>
    /// System.Text.Json skips this property, so a JSON body cannot supply it. It must be assigned
    /// in code before validation, or the NotEmpty rule fails.
    /// </summary>
    [JsonIgnore]
    public Guid OperatorId { get; set; }
    public string Title { get; set; }
    public string Url { get; set; }
    public string? Description { get; set; }
    public IFormFile? Icon { get; set; }
    public string? Category { get; set; }
    /// <summary>
    /// A link is created active unless the caller explicitly sends false.
    /// </summary>
    public bool IsActive { get; set; } = true;
    public bool OpensInApp { get; set; }
}

public class CreateLinkRequestValidator : CustomValidator<CreateLinkRequest>
{
    public CreateLinkRequestValidator()
    {
        RuleFor(x => x.OperatorId)
            .NotEmpty()
            .WithMessage("Operator ID is required.");

        RuleFor(x => x.Title)
            .NotEmpty()
            .MaximumLength(200)
            .WithMessage("Title is required and must be less than 200 characters.");

        RuleFor(x => x.Url)
            .NotEmpty()
            .MaximumLength(2000)
            .WithMessage("URL is required and must be less than 2000 characters.")
            .Must(BeValidUrl)
            .WithMessage("URL must be a valid HTTP or HTTPS URL.");

        // A null or empty Description or Category skips the length rule entirely, so both fields
        // stay optional.
        RuleFor(x => x.Description)
            .MaximumLength(500)
            .When(x => !string.IsNullOrEmpty(x.Description));

        RuleFor(x => x.Icon)
            .Must(HasValidImageExtension)
            .WithMessage("Icon must be a JPG or PNG image.")
            .When(x => x.Icon != null);

        RuleFor(x => x.Category)
            .MaximumLength(100)
            .When(x => !string.IsNullOrEmpty(x.Category));
    }

    private static bool BeValidUrl(string url)
    {
        if (string.IsNullOrEmpty(url))
            return false;

        return Uri.TryCreate(url, UriKind.Absolute, out var uriResult)
               && (uriResult.Scheme == Uri.UriSchemeHttp || uriResult.Scheme == Uri.UriSchemeHttps);
    }

    private static bool HasValidImageExtension(IFormFile? file)
    {
        if (file == null)
            return true;

        // Path.GetExtension returns the dot included. For example, "Logo.PNG" gives ".PNG", which
        // is lowered to ".png" and accepted. A name like "logo" gives an empty extension and
        // fails.
        var extension = Path.GetExtension(file.FileName);
        if (string.IsNullOrWhiteSpace(extension))
            return false;

        extension = extension.StartsWith('.')
            ? extension.ToLowerInvariant()
            : "." + extension.ToLowerInvariant();

        return extension is ".jpg" or ".jpeg" or ".png";
    }
}

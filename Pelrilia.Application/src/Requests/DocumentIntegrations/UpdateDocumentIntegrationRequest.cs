using System;
using FluentValidation;
using MediatR;
using Pelrilia.Application.Common.Validation;

namespace Pelrilia.Application.Requests.DocumentIntegrations;

/// <summary>
/// The update document integration request.
/// </summary>
public class UpdateDocumentIntegrationRequest : IRequest<Guid>
{
    /// <summary>
    /// Gets or sets the id.
    /// </summary>
    /// <value>
    /// The id.
    /// </value>
    public Guid Id { get; set; }

    /// <summary>
    /// Gets or sets the name.
    /// </summary>
    /// <value>
    /// The name.
    /// </value>
    public string? Name { get; set; }

    /// <summary>
    /// Gets or sets the base url.
    /// </summary>
    /// <value>
    /// The base url.
    /// </value>
    public string? BaseUrl { get; set; }

    /// <summary>
    /// Gets or sets the username.
    /// </summary>
    /// <value>
    /// The username.
    /// </value>
    public string? Username { get; set; }

    /// <summary>
    /// Gets or sets the password.
    /// </summary>
    /// <value>
    /// The password.
    /// </value>
    public string? Password { get; set; }

    /// <summary>
    /// Gets or sets the api key.
    /// </summary>
    /// <value>
    /// The api key.
    /// </value>
    public string? ApiKey { get; set; }

    /// <summary>
    /// Gets or sets the project id.
    /// </summary>
    /// <value>
    /// The project id.
    /// </value>
    public string? ProjectId { get; set; }

    /// <summary>
    /// Gets or sets the base folder.
    /// </summary>
    /// <value>
    /// The base folder.
    /// </value>
    public string? BaseFolder { get; set; }

    /// <summary>
    /// Gets or sets the sync interval minutes.
    /// </summary>
    /// <value>
    /// The sync interval minutes.
    /// </value>
    public int SyncIntervalMinutes { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether is active.
    /// </summary>
    /// <value>
    /// A value indicating whether is active.
    /// </value>
    public bool IsActive { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether auto sync is enabled.
    /// </summary>
    /// <value>
    /// A value indicating whether auto sync is enabled.
    /// </value>
    public bool? IsAutoSync { get; set; }

    /// <summary>
    /// Gets or sets the allowed file types.
    /// </summary>
    /// <value>
    /// The allowed file types.
    /// </value>
    public string? AllowedFileTypes { get; set; }
}

/// <summary>
/// The update document integration request validator.
/// </summary>
public class UpdateDocumentIntegrationRequestValidator : CustomValidator<UpdateDocumentIntegrationRequest>
{
    /// <summary>
    /// Initializes a new instance of the <see cref="UpdateDocumentIntegrationRequestValidator"/> class.
    /// </summary>
    public UpdateDocumentIntegrationRequestValidator()
    {
        RuleFor(p => p.Id)
            .NotEmpty()
            .WithMessage("Integration ID is required.");

        // Although Name is nullable for a partial update, NotEmpty makes it mandatory on every
        // update call.
        RuleFor(p => p.Name)
            .NotEmpty()
            .MaximumLength(200)
            .WithMessage("Integration name is required and must not exceed 200 characters.");

        // BaseUrl is mandatory on update even though the property is nullable, and it is checked
        // for all providers alike since this request carries no Provider.
        RuleFor(p => p.BaseUrl)
            .NotEmpty()
            .MaximumLength(500)
            .WithMessage("Base URL must not be empty and not exceed 500 characters.")
            .Must(url => url == null || (Uri.TryCreate(url, UriKind.Absolute, out _) || url.Contains(":/") || (url.Contains(",") && !url.StartsWith("http", System.StringComparison.OrdinalIgnoreCase))))
            .WithMessage("Base URL must be a valid absolute URL, or for SharePoint, a valid Site ID format (hostname:/path or hostname,guid,guid).");

        // The default for int is 0, which falls outside 5 to 1440, so callers must always send the
        // interval even when only changing other fields.
        RuleFor(p => p.SyncIntervalMinutes)
            .InclusiveBetween(5, 1440)
            .WithMessage("Sync interval must be between 5 minutes and 24 hours (1440 minutes).");

        RuleFor(p => p.AllowedFileTypes)
            .MaximumLength(500)
            .When(p => !string.IsNullOrEmpty(p.AllowedFileTypes));
    }
}

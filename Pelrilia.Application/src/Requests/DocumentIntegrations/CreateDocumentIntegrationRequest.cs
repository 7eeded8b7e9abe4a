using System;
using Pelrilia.Application.Dto;
using FluentValidation;
using MediatR;
using Pelrilia.Application.Common.Validation;

namespace Pelrilia.Application.Requests.DocumentIntegrations;

/// <summary>
/// The create document integration request.
/// </summary>
public class CreateDocumentIntegrationRequest : IRequest<Guid>
{
    /// <summary>
    /// Gets or sets the operator id.
    /// </summary>
    /// <value>
    /// The operator id.
    /// </value>
    public Guid OperatorId { get; set; }

    /// <summary>
    /// Gets or sets the name.
    /// </summary>
    /// <value>
    /// The name.
    /// </value>
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the provider.
    /// </summary>
    /// <value>
    /// The provider.
    /// </value>
    public string Provider { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the base url.
    /// </summary>
    /// <value>
    /// The base url.
    /// </value>
    public string BaseUrl { get; set; } = string.Empty;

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
    public int SyncIntervalMinutes { get; set; } = 60;

    /// <summary>
    /// Gets or sets the allowed file types.
    /// </summary>
    /// <value>
    /// The allowed file types.
    /// </value>
    public string? AllowedFileTypes { get; set; }

    public bool IsAutoSync { get; set; } = true;
}

/// <summary>
/// The create document integration request validator.
/// </summary>
public class CreateDocumentIntegrationRequestValidator : CustomValidator<CreateDocumentIntegrationRequest>
{
    /// <summary>
    /// Initializes a new instance of the <see cref="CreateDocumentIntegrationRequestValidator"/> class.
    /// </summary>
    public CreateDocumentIntegrationRequestValidator()
    {
        // Guid.Empty counts as empty for NotEmpty, so a default, unset operator id is rejected
        // here rather than reaching the handler.
        RuleFor(p => p.OperatorId)
            .NotEmpty()
            .WithMessage("Operator ID is required.");

        RuleFor(p => p.Name)
            .NotEmpty()
            .MaximumLength(200)
            .WithMessage("Integration name is required and must not exceed 200 characters.");

        // Provider names are matched case-insensitively, so "clickhelp" passes; the stored value
        // keeps whatever casing the caller sent.
        RuleFor(p => p.Provider)
            .NotEmpty()
            .MaximumLength(100)
            .Must(provider => provider.Equals("ClickHelp", StringComparison.OrdinalIgnoreCase) ||
                             provider.Equals("SharePoint", StringComparison.OrdinalIgnoreCase) ||
                             provider.Equals("GoogleDrive", StringComparison.OrdinalIgnoreCase))
            .WithMessage("Provider must be one of: ClickHelp, SharePoint, or GoogleDrive.");

        // Only length and presence are checked for every provider; SharePoint addresses are never
        // parsed as a URI, so a non-URL site identifier is accepted on create.
        RuleFor(p => p.BaseUrl)
            .NotEmpty()
            .MaximumLength(500)
            .WithMessage("Base URL must not be empty and not exceed 500 characters.");

        // BaseUrl format validation for non-SharePoint providers only
        When(p => p.Provider.Equals("ClickHelp", StringComparison.OrdinalIgnoreCase) ||
                  p.Provider.Equals("GoogleDrive", StringComparison.OrdinalIgnoreCase), () =>
        {
            // Relies on Provider being non-null; a null Provider would throw inside the When
            // predicate before the Provider rule reports it.
            RuleFor(p => p.BaseUrl)
                .Must(url => Uri.TryCreate(url, UriKind.Absolute, out _))
                .WithMessage("Base URL must be a valid absolute URL for ClickHelp and GoogleDrive integrations.");
        });

        // ClickHelp-specific validations
        When(p => p.Provider.Equals("ClickHelp", StringComparison.OrdinalIgnoreCase), () =>
        {
            // For ClickHelp the login goes in Username and the API key stands in as the Basic
            // authentication password, so Password is never required for this provider.
            RuleFor(p => p.Username)
                .NotEmpty()
                .WithMessage("ClickHelp account login is required (provide in Username field, used as username for Basic authentication).");

            RuleFor(p => p.ApiKey)
                .NotEmpty()
                .WithMessage("API Key is required for ClickHelp integration (used as password for Basic authentication).");

            // ProjectId is required only for ClickHelp; other providers may leave it null.
            RuleFor(p => p.ProjectId)
                .NotEmpty()
                .WithMessage("Project ID is required for ClickHelp integration.");
        });

        // Username/Password validations for SharePoint and GoogleDrive
        When(p => p.Provider.Equals("SharePoint", StringComparison.OrdinalIgnoreCase) ||
                  p.Provider.Equals("GoogleDrive", StringComparison.OrdinalIgnoreCase), () =>
        {
            // Unlike the ClickHelp branch, this one also caps Username at 100 characters and
            // demands a Password of at least 6 characters.
            RuleFor(p => p.Username)
                .NotEmpty()
                .MaximumLength(100)
                .WithMessage("Username is required for SharePoint and GoogleDrive integrations.");

            RuleFor(p => p.Password)
                .NotEmpty()
                .MinimumLength(6)
                .WithMessage("Password is required and must be at least 6 characters for SharePoint and GoogleDrive integrations.");
        });

        // The default of 60 passes; the range is 5 to 1440 minutes, that is 5 minutes up to one
        // day, with both ends allowed.
        RuleFor(p => p.SyncIntervalMinutes)
            .InclusiveBetween(5, 1440)
            .WithMessage("Sync interval must be between 5 minutes and 24 hours (1440 minutes).");

        // Null or empty means no file-type restriction and skips the length check entirely.
        RuleFor(p => p.AllowedFileTypes)
            .MaximumLength(500)
            .When(p => !string.IsNullOrEmpty(p.AllowedFileTypes));
    }
}

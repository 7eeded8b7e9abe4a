/*
 * Checks a connection request according to its provider. Provider must match one of three names,
 * ignoring case, and BaseUrl must be non-empty and at most 500 characters for every provider. When
 * blocks then add rules keyed on the provider. ClickHelp and GoogleDrive demand an absolute URL.
 * ClickHelp needs an ApiKey plus a project id sent in Username. SharePoint and GoogleDrive need a
 * Username and a Password.
 */
using FluentValidation;
using Pelrilia.Application.Common.Validation;

namespace Pelrilia.Application.Requests.DocumentIntegrations;

/// <summary>
/// Validator for ValidateConnectionRequest.
/// Validates connection request fields based on provider type.
/// </summary>
public class ValidateConnectionRequestValidator : CustomValidator<ValidateConnectionRequest>
{
    public ValidateConnectionRequestValidator()
    {
        RuleFor(p => p.Provider)
            .NotEmpty()
            .MaximumLength(100)
            .Must(provider => provider.Equals("ClickHelp", StringComparison.OrdinalIgnoreCase) ||
                              provider.Equals("SharePoint", StringComparison.OrdinalIgnoreCase) ||
                              provider.Equals("GoogleDrive", StringComparison.OrdinalIgnoreCase))
            .WithMessage("Provider must be one of: ClickHelp, SharePoint, or GoogleDrive.");

        RuleFor(p => p.BaseUrl)
            .NotEmpty()
            .MaximumLength(500)
            .WithMessage("Base URL must not be empty and not exceed 500 characters.");

        // These rules add to the earlier BaseUrl rule rather than replace it, so a ClickHelp or
        // GoogleDrive URL must pass both. For example, "docs.example.com" has no scheme, so
        // Uri.TryCreate rejects it here, but SharePoint still accepts it.
        When(p => p.Provider.Equals("ClickHelp", StringComparison.OrdinalIgnoreCase) ||
                  p.Provider.Equals("GoogleDrive", StringComparison.OrdinalIgnoreCase), () =>
        {
            RuleFor(p => p.BaseUrl)
                .Must(url => Uri.TryCreate(url, UriKind.Absolute, out _))
                .WithMessage("Base URL must be a valid absolute URL for ClickHelp and GoogleDrive integrations.");
        });

        When(p => p.Provider.Equals("ClickHelp", StringComparison.OrdinalIgnoreCase), () =>
        {
            RuleFor(p => p.ApiKey)
                .NotEmpty()
                .WithMessage("API Key is required for ClickHelp integration.");

            // For ClickHelp the Username field holds the project id, so it is required even though
            // an API key is used.
            RuleFor(p => p.Username)
                .NotEmpty()
                .WithMessage("Project ID is required for ClickHelp integration (provide in Username field).");
        });

        When(p => p.Provider.Equals("SharePoint", StringComparison.OrdinalIgnoreCase) ||
                  p.Provider.Equals("GoogleDrive", StringComparison.OrdinalIgnoreCase), () =>
        {
            RuleFor(p => p.Username)
                .NotEmpty()
                .MaximumLength(100)
                .WithMessage("Username is required for SharePoint and GoogleDrive integrations.");

            // Password must be at least six characters. For example, "abc12" fails for SharePoint
            // and GoogleDrive, while ClickHelp ignores Password entirely.
            RuleFor(p => p.Password)
                .NotEmpty()
                .MinimumLength(6)
                .WithMessage("Password is required and must be at least 6 characters for SharePoint and GoogleDrive integrations.");
        });
    }
}

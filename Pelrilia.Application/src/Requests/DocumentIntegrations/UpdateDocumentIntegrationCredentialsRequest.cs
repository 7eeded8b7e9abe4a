using System;
using FluentValidation;
using MediatR;
using Pelrilia.Application.Common.Validation;

namespace Pelrilia.Application.Requests.DocumentIntegrations;

/// <summary>
/// The update document integration credentials request.
/// </summary>
public class UpdateDocumentIntegrationCredentialsRequest : IRequest<Guid>
{
    /// <summary>
    /// Gets or sets the id.
    /// </summary>
    /// <value>
    /// The id.
    /// </value>
    public Guid Id { get; set; }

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
    /// Gets or sets the refresh token.
    /// </summary>
    /// <value>
    /// The refresh token.
    /// </value>
    public string? RefreshToken { get; set; }

    /// <summary>
    /// Gets or sets the token expiry.
    /// </summary>
    /// <value>
    /// The token expiry.
    /// </value>
    public DateTime? TokenExpiry { get; set; }
}

/// <summary>
/// The update document integration credentials request validator.
/// </summary>
public class UpdateDocumentIntegrationCredentialsRequestValidator : CustomValidator<UpdateDocumentIntegrationCredentialsRequest>
{
    /// <summary>
    /// Initializes a new instance of the <see cref="UpdateDocumentIntegrationCredentialsRequestValidator"/> class.
    /// </summary>
    public UpdateDocumentIntegrationCredentialsRequestValidator()
    {
        // Credential fields are all optional here; only the target integration id and the expiry
        // are checked.
        RuleFor(p => p.Id)
            .NotEmpty()
            .WithMessage("Integration ID is required.");

        // DateTime.UtcNow is read once, when the validator is built, so a long-lived instance
        // compares against a stale moment; a null expiry skips the check.
        RuleFor(p => p.TokenExpiry)
            .GreaterThan(DateTime.UtcNow)
            .When(p => p.TokenExpiry.HasValue)
            .WithMessage("Token expiry must be in the future.");
    }
}

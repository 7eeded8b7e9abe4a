using System;
using MediatR;
using Pelrilia.Application.Common.Validation;

namespace Pelrilia.Application.Requests.JotformIntegrations
{
    /// <summary>
    /// Request to update an existing Jotform integration.
    /// </summary>
    public class UpdateJotformIntegrationRequest : IRequest<Guid>
    {
        /// <summary>
        /// Gets or sets the integration ID to update.
        /// </summary>
        public Guid Id { get; set; }

        /// <summary>
        /// Gets or sets the integration name for identification purposes.
        /// </summary>
        public string Name { get; set; } = null!;

        /// <summary>
        /// Gets or sets the Jotform API key for authentication.
        /// </summary>
        public string? ApiKey { get; set; }

        /// <summary>
        /// Gets or sets the Jotform team ID (optional).
        /// </summary>
        public string? TeamId { get; set; }

        /// <summary>
        /// Gets or sets the base URL for the Jotform API.
        /// </summary>
        public string? BaseUrl { get; set; }

        /// <summary>
        /// Gets or sets the request timeout in seconds.
        /// </summary>
        public int? TimeoutSeconds { get; set; }

        /// <summary>
        /// Gets or sets the maximum number of retries for failed requests.
        /// </summary>
        public int? MaxRetries { get; set; }

        /// <summary>
        /// Gets or sets the maximum number of concurrent API requests.
        /// </summary>
        public int? MaxConcurrentRequests { get; set; }

        /// <summary>
        /// Gets or sets whether the integration is active.
        /// </summary>
        public bool IsActive { get; set; }

        /// <summary>
        /// Gets or sets whether request logging is enabled.
        /// </summary>
        public bool? EnableRequestLogging { get; set; }
    }

    /// <summary>
    /// Validator for UpdateJotformIntegrationRequest.
    /// </summary>
    public class UpdateJotformIntegrationRequestValidator : CustomValidator<UpdateJotformIntegrationRequest>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="UpdateJotformIntegrationRequestValidator"/> class.
        /// </summary>
        public UpdateJotformIntegrationRequestValidator()
        {
            // Guid.Empty is rejected, so the handler always receives a real ID to look up.
            RuleFor(p => p.Id)
                .NotEmpty()
                .WithMessage("Integration ID is required.");

            // Name is required on every update, unlike the other fields, so callers must resend
            // the current name even when changing something else.
            RuleFor(p => p.Name)
                .NotEmpty()
                .MaximumLength(200)
                .WithMessage("Integration name is required and must not exceed 200 characters.");

            // A null or empty key skips validation, which lets an update leave the stored key
            // alone; a supplied key must have at least 10 characters.
            RuleFor(p => p.ApiKey)
                .NotEmpty()
                .MinimumLength(10)
                .WithMessage("API Key must be at least 10 characters if provided.")
                .When(p => !string.IsNullOrEmpty(p.ApiKey));

            // The team ID limit of 100 characters applies only when a value is given.
            RuleFor(p => p.TeamId)
                .MaximumLength(100)
                .When(p => !string.IsNullOrEmpty(p.TeamId));

            // Blank base URLs are allowed; a supplied one must parse as an absolute URI.
            RuleFor(p => p.BaseUrl)
                .Must(url => string.IsNullOrEmpty(url) || Uri.TryCreate(url, UriKind.Absolute, out _))
                .WithMessage("Base URL must be a valid absolute URL.")
                .When(p => !string.IsNullOrEmpty(p.BaseUrl));

            // Same 1 to 300 second range as on create; null skips the check.
            RuleFor(p => p.TimeoutSeconds)
                .InclusiveBetween(1, 300)
                .WithMessage("Timeout must be between 1 and 300 seconds.")
                .When(p => p.TimeoutSeconds.HasValue);

            // Zero retries is valid; a null value is not checked.
            RuleFor(p => p.MaxRetries)
                .InclusiveBetween(0, 10)
                .WithMessage("Max retries must be between 0 and 10.")
                .When(p => p.MaxRetries.HasValue);

            // At least one concurrent request, at most 50, when a value is supplied.
            RuleFor(p => p.MaxConcurrentRequests)
                .InclusiveBetween(1, 50)
                .WithMessage("Max concurrent requests must be between 1 and 50.")
                .When(p => p.MaxConcurrentRequests.HasValue);
        }
    }
}

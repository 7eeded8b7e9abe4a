using System;
using MediatR;
using Pelrilia.Application.Common.Validation;

namespace Pelrilia.Application.Requests.JotformIntegrations
{
    /// <summary>
    /// Request to create a new Jotform integration.
    /// </summary>
    public class CreateJotformIntegrationRequest : IRequest<Guid>
    {
        /// <summary>
        /// Gets or sets the operator ID that this integration belongs to.
        /// </summary>
        public Guid OperatorId { get; set; }

        /// <summary>
        /// Gets or sets the integration name for identification purposes.
        /// </summary>
        public string Name { get; set; } = null!;

        /// <summary>
        /// Gets or sets the Jotform API key for authentication.
        /// </summary>
        public string ApiKey { get; set; } = null!;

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
        /// Gets or sets whether request logging is enabled.
        /// </summary>
        public bool? EnableRequestLogging { get; set; }
    }

    /// <summary>
    /// Validator for CreateJotformIntegrationRequest.
    /// </summary>
    public class CreateJotformIntegrationRequestValidator : CustomValidator<CreateJotformIntegrationRequest>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="CreateJotformIntegrationRequestValidator"/> class.
        /// </summary>
        public CreateJotformIntegrationRequestValidator()
        {
            // NotEmpty on a Guid rejects Guid.Empty, so a request that omits the operator is
            // refused here rather than reaching the handler with an all-zero ID.
            RuleFor(p => p.OperatorId)
                .NotEmpty()
                .WithMessage("Operator ID is required.");

            // The single message covers both rules, so an empty name and a 201-character name
            // produce the same text.
            RuleFor(p => p.Name)
                .NotEmpty()
                .MaximumLength(200)
                .WithMessage("Integration name is required and must not exceed 200 characters.");

            // The length check applies to the raw string, so a ten-space key fails NotEmpty but
            // any ten visible characters pass.
            RuleFor(p => p.ApiKey)
                .NotEmpty()
                .MinimumLength(10)
                .WithMessage("API Key is required and must be at least 10 characters.");

            // A null or empty team ID skips the rule entirely; only a supplied value is limited to
            // 100 characters.
            RuleFor(p => p.TeamId)
                .MaximumLength(100)
                .When(p => !string.IsNullOrEmpty(p.TeamId));

            // Only absolute URLs pass, so a relative path such as "/api" is rejected while any
            // scheme, not just https, is accepted.
            RuleFor(p => p.BaseUrl)
                .Must(url => string.IsNullOrEmpty(url) || Uri.TryCreate(url, UriKind.Absolute, out _))
                .WithMessage("Base URL must be a valid absolute URL.")
                .When(p => !string.IsNullOrEmpty(p.BaseUrl));

            // A null timeout is not checked, leaving the default to whatever consumes the request;
            // a supplied value must be 1 to 300 inclusive.
            RuleFor(p => p.TimeoutSeconds)
                .InclusiveBetween(1, 300)
                .WithMessage("Timeout must be between 1 and 300 seconds.")
                .When(p => p.TimeoutSeconds.HasValue);

            // Zero is allowed, meaning a failed call is not retried; the upper bound is 10.
            RuleFor(p => p.MaxRetries)
                .InclusiveBetween(0, 10)
                .WithMessage("Max retries must be between 0 and 10.")
                .When(p => p.MaxRetries.HasValue);

            // The lower bound is 1 because zero concurrent requests would leave no call able to
            // run.
            RuleFor(p => p.MaxConcurrentRequests)
                .InclusiveBetween(1, 50)
                .WithMessage("Max concurrent requests must be between 1 and 50.")
                .When(p => p.MaxConcurrentRequests.HasValue);
        }
    }
}

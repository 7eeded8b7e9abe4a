using System;
using MediatR;
using Pelrilia.Application.Common.Validation;

namespace Pelrilia.Application.Requests.JotformIntegrations
{
    /// <summary>
    /// Request to update only the API key for a Jotform integration.
    /// </summary>
    public class UpdateJotformIntegrationApiKeyRequest : IRequest<Guid>
    {
        /// <summary>
        /// Gets or sets the integration ID to update.
        /// </summary>
        public Guid Id { get; set; }

        /// <summary>
        /// Gets or sets the new Jotform API key.
        /// </summary>
        public string ApiKey { get; set; } = null!;
    }

    /// <summary>
    /// Validator for UpdateJotformIntegrationApiKeyRequest.
    /// </summary>
    public class UpdateJotformIntegrationApiKeyRequestValidator : CustomValidator<UpdateJotformIntegrationApiKeyRequest>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="UpdateJotformIntegrationApiKeyRequestValidator"/> class.
        /// </summary>
        public UpdateJotformIntegrationApiKeyRequestValidator()
        {
            // Guid.Empty is refused so the key change always targets a specific integration.
            RuleFor(p => p.Id)
                .NotEmpty()
                .WithMessage("Integration ID is required.");

            // Unlike the general update, the key is mandatory here and must have at least 10
            // characters.
            RuleFor(p => p.ApiKey)
                .NotEmpty()
                .MinimumLength(10)
                .WithMessage("API Key is required and must be at least 10 characters.");
        }
    }
}

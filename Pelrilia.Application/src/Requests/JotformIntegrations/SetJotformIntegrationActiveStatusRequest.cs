using System;
using MediatR;
using Pelrilia.Application.Common.Validation;

namespace Pelrilia.Application.Requests.JotformIntegrations
{
    /// <summary>
    /// Request to set the active status of a Jotform integration.
    /// </summary>
    public class SetJotformIntegrationActiveStatusRequest : IRequest<Guid>
    {
        /// <summary>
        /// Gets or sets the integration ID.
        /// </summary>
        public Guid IntegrationId { get; set; }

        /// <summary>
        /// Gets or sets the new active status.
        /// </summary>
        public bool IsActive { get; set; }
    }

    /// <summary>
    /// Validator for SetJotformIntegrationActiveStatusRequest.
    /// </summary>
    public class SetJotformIntegrationActiveStatusRequestValidator : CustomValidator<SetJotformIntegrationActiveStatusRequest>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SetJotformIntegrationActiveStatusRequestValidator"/> class.
        /// </summary>
        public SetJotformIntegrationActiveStatusRequestValidator()
        {
            // The property is IntegrationId rather than Id; an empty Guid is refused.
            RuleFor(x => x.IntegrationId)
                .NotEmpty()
                .WithMessage("Integration ID is required.");
        }
    }
}

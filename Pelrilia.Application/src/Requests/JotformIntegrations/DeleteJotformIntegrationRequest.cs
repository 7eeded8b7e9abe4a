using System;
using MediatR;
using Pelrilia.Application.Common.Validation;

namespace Pelrilia.Application.Requests.JotformIntegrations
{
    /// <summary>
    /// Request to delete a Jotform integration.
    /// </summary>
    public class DeleteJotformIntegrationRequest : IRequest<Guid>
    {
        /// <summary>
        /// Gets or sets the integration ID to delete.
        /// </summary>
        public Guid Id { get; set; }
    }

    /// <summary>
    /// Validator for DeleteJotformIntegrationRequest.
    /// </summary>
    public class DeleteJotformIntegrationRequestValidator : CustomValidator<DeleteJotformIntegrationRequest>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DeleteJotformIntegrationRequestValidator"/> class.
        /// </summary>
        public DeleteJotformIntegrationRequestValidator()
        {
            // Guid.Empty is rejected so a delete always names a real integration.
            RuleFor(x => x.Id)
                .NotEmpty()
                .WithMessage("Integration ID is required.");
        }
    }
}

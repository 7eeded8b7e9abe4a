using System;
using MediatR;
using Pelrilia.Application.Common.Validation;
using Pelrilia.Application.Dto;

namespace Pelrilia.Application.Requests.JotformIntegrations
{
    /// <summary>
    /// Request to sync Jotform forms for a specific operator.
    /// </summary>
    public class SyncJotformFormsRequest : IRequest<JotformSyncResponseDto>
    {
        /// <summary>
        /// Gets or sets the operator ID whose forms should be synced.
        /// </summary>
        public Guid OperatorId { get; set; }
    }

    /// <summary>
    /// Validator for SyncJotformFormsRequest.
    /// </summary>
    public class SyncJotformFormsRequestValidator : CustomValidator<SyncJotformFormsRequest>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SyncJotformFormsRequestValidator"/> class.
        /// </summary>
        public SyncJotformFormsRequestValidator()
        {
            // An empty operator Guid is refused, since the sync is scoped to one operator.
            RuleFor(x => x.OperatorId)
                .NotEmpty()
                .WithMessage("Operator ID is required.");
        }
    }
}

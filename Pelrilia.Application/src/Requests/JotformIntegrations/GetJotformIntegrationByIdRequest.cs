using System;
using MediatR;
using Pelrilia.Application.Common.Validation;
using Pelrilia.Application.Dto;

namespace Pelrilia.Application.Requests.JotformIntegrations
{
    /// <summary>
    /// Request to get a Jotform integration by ID.
    /// </summary>
    public class GetJotformIntegrationByIdRequest : IRequest<JotformIntegrationDto>
    {
        /// <summary>
        /// Gets or sets the integration ID.
        /// </summary>
        public Guid Id { get; set; }
    }

    /// <summary>
    /// Validator for GetJotformIntegrationByIdRequest.
    /// </summary>
    public class GetJotformIntegrationByIdRequestValidator : CustomValidator<GetJotformIntegrationByIdRequest>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="GetJotformIntegrationByIdRequestValidator"/> class.
        /// </summary>
        public GetJotformIntegrationByIdRequestValidator()
        {
            // Guid.Empty is refused, so a missing ID fails validation instead of returning not
            // found.
            RuleFor(x => x.Id)
                .NotEmpty()
                .WithMessage("Integration ID is required.");
        }
    }
}

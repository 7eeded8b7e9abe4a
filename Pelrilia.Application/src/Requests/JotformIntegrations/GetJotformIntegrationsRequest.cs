using System;
using MediatR;
using Pelrilia.Application.Common.Models;
using Pelrilia.Application.Common.Validation;
using Pelrilia.Application.Dto;

namespace Pelrilia.Application.Requests.JotformIntegrations
{
    /// <summary>
    /// Request to get paginated Jotform integrations.
    /// </summary>
    public class GetJotformIntegrationsRequest : PaginationFilter, IRequest<PaginationResponse<JotformIntegrationDto>>
    {
        /// <summary>
        /// Gets or sets the search string for filtering integrations.
        /// </summary>
        public string? SearchString { get; set; }

        /// <summary>
        /// Gets or sets the operator ID filter.
        /// </summary>
        public Guid? OperatorId { get; set; }

        /// <summary>
        /// Gets or sets the active status filter.
        /// </summary>
        public bool? IsActive { get; set; }
    }

    /// <summary>
    /// Validator for GetJotformIntegrationsRequest.
    /// </summary>
    public class GetJotformIntegrationsRequestValidator : CustomValidator<GetJotformIntegrationsRequest>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="GetJotformIntegrationsRequestValidator"/> class.
        /// </summary>
        public GetJotformIntegrationsRequestValidator()
        {
            // Page numbers start at 1, so zero or negative pages are refused before any offset is
            // computed.
            RuleFor(x => x.PageNumber)
                .GreaterThanOrEqualTo(1);

            // The page size cap of 100 bounds how many rows one call can return.
            RuleFor(x => x.PageSize)
                .GreaterThanOrEqualTo(1)
                .LessThanOrEqualTo(100);

            // Search text over 200 characters is refused; null or empty means no text filter.
            RuleFor(x => x.SearchString)
                .MaximumLength(200)
                .When(x => !string.IsNullOrEmpty(x.SearchString));
        }
    }
}

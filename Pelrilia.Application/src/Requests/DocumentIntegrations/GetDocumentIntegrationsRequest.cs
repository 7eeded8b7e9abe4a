using System;
using Pelrilia.Application.Dto;
using FluentValidation;
using MediatR;
using Pelrilia.Application.Common.Models;
using Pelrilia.Application.Common.Validation;

namespace Pelrilia.Application.Requests.DocumentIntegrations;

/// <summary>
/// The get document integrations request.
/// </summary>
public class GetDocumentIntegrationsRequest : PaginationFilter, IRequest<PaginationResponse<DocumentIntegrationDto>>
{
    /// <summary>
    /// Gets or sets the search string.
    /// </summary>
    /// <value>
    /// The search string.
    /// </value>
    public string? SearchString { get; set; }

    /// <summary>
    /// Gets or sets the operator id.
    /// </summary>
    /// <value>
    /// The operator id.
    /// </value>
    public Guid? OperatorId { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether is active.
    /// </summary>
    /// <value>
    /// A value indicating whether is active.
    /// </value>
    public bool? IsActive { get; set; }

    /// <summary>
    /// Gets or sets the provider.
    /// </summary>
    /// <value>
    /// The provider.
    /// </value>
    public string? Provider { get; set; }
}

/// <summary>
/// The get document integrations request validator.
/// </summary>
public class GetDocumentIntegrationsRequestValidator : CustomValidator<GetDocumentIntegrationsRequest>
{
    /// <summary>
    /// Initializes a new instance of the <see cref="GetDocumentIntegrationsRequestValidator"/> class.
    /// </summary>
    public GetDocumentIntegrationsRequestValidator()
    {
        // Page numbering starts at 1; 0 or negative values are rejected.
        RuleFor(x => x.PageNumber).GreaterThanOrEqualTo(1);
        // Page size is capped at 100 to bound a single page; 0 is rejected.
        RuleFor(x => x.PageSize).GreaterThanOrEqualTo(1).LessThanOrEqualTo(100);
        
        // A null or empty search string means no filter and skips the length check.
        When(x => !string.IsNullOrEmpty(x.SearchString), () =>
        {
            RuleFor(x => x.SearchString).MaximumLength(200);
        });

        When(x => !string.IsNullOrEmpty(x.Provider), () =>
        {
            // Unlike create, this caps Provider at 50 characters; the IsNullOrEmpty check inside
            // Must never fires, because the outer When already excludes empty values.
            RuleFor(x => x.Provider)
                .MaximumLength(50)
                .Must(provider => string.IsNullOrEmpty(provider) || 
                    provider.Equals("GoogleDrive", StringComparison.OrdinalIgnoreCase) ||
                    provider.Equals("SharePoint", StringComparison.OrdinalIgnoreCase) ||
                    provider.Equals("ClickHelp", StringComparison.OrdinalIgnoreCase))
                .WithMessage("Provider must be one of: GoogleDrive, SharePoint, ClickHelp");
        });
    }
}

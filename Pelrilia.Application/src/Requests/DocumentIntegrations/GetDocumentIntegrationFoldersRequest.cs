/*
 * Describes a paged MediatR query for the folders of one integration, optionally filtered by
 * search text and active state, and validates paging and search length.
 */
using FluentValidation;
using MediatR;
using Pelrilia.Application.Common.Models;
using Pelrilia.Application.Dto;

namespace Pelrilia.Application.Requests.DocumentIntegrations;

public class GetDocumentIntegrationFoldersRequest : PaginationFilter, IRequest<PaginationResponse<DocumentIntegrationFolderDto>>
{
    public Guid IntegrationId { get; set; }
    public string? SearchString { get; set; }
    public bool? IsActive { get; set; }
}

/// <summary>
/// CustomValidator is reached through the relative Common.Validation namespace, which this file
/// does not import.
/// </summary>
public class GetDocumentIntegrationFoldersRequestValidator : Common.Validation.CustomValidator<GetDocumentIntegrationFoldersRequest>
{
    public GetDocumentIntegrationFoldersRequestValidator()
    {
        RuleFor(x => x.PageNumber).GreaterThanOrEqualTo(1);
        // Page size must be 1 through 100, so 0 or 101 fails.
        RuleFor(x => x.PageSize).GreaterThanOrEqualTo(1).LessThanOrEqualTo(100);
        RuleFor(x => x.SearchString).MaximumLength(200).When(x => !string.IsNullOrEmpty(x.SearchString));
    }
}

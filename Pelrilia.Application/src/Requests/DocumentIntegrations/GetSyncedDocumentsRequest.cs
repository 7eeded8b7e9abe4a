/*
 * Describes a paged MediatR query for documents synced by one integration, optionally filtered by
 * search text, folder, publication category and sync time, and validates paging and search length.
 */
using FluentValidation;
using MediatR;
using Pelrilia.Application.Common.Models;
using Pelrilia.Application.Common.Validation;
using Pelrilia.Application.Dto;

namespace Pelrilia.Application.Requests.DocumentIntegrations;

public class GetSyncedDocumentsRequest : PaginationFilter, IRequest<PaginationResponse<SyncedDocumentDto>>
{
    public Guid IntegrationId { get; set; }
    public string? SearchString { get; set; }
    public Guid? FolderId { get; set; }
    public Guid? PublicationCategoryId { get; set; }
    public DateTime? SyncedAfter { get; set; }
}

public class GetSyncedDocumentsRequestValidator : CustomValidator<GetSyncedDocumentsRequest>
{
    public GetSyncedDocumentsRequestValidator()
    {
        RuleFor(x => x.PageNumber).GreaterThanOrEqualTo(1);
        // PageNumber must be at least 1 and PageSize 1 through 100, so page 0 or size 101 fails.
        RuleFor(x => x.PageSize).GreaterThanOrEqualTo(1).LessThanOrEqualTo(100);
        RuleFor(x => x.SearchString).MaximumLength(200).When(x => !string.IsNullOrEmpty(x.SearchString));
    }
}

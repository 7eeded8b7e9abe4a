/*
 * Describes a paged MediatR query for synced documents across integrations, with optional filters
 * by text, operator, folder, integration, publication category, sync time, mobile flag and role,
 * and validates its paging and string lengths.
 */
using FluentValidation;
using MediatR;
using Pelrilia.Application.Common.Models;
using Pelrilia.Application.Common.Validation;
using Pelrilia.Application.Dto;

namespace Pelrilia.Application.Requests.DocumentIntegrations;

public class GetAllSyncedDocumentsRequest : PaginationFilter, IRequest<PaginationResponse<SyncedDocumentDto>>
{
    public string? SearchString { get; set; }
    public Guid? OperatorId { get; set; }
    public Guid? FolderId { get; set; }
    public Guid? IntegrationId { get; set; }
    public Guid? PublicationCategoryId { get; set; }
    public DateTime? SyncedAfter { get; set; }
    
    public bool? IsEnabledForMobile { get; set; }

    public string? RoleId { get; set; }
}

public class GetAllSyncedDocumentsRequestValidator : CustomValidator<GetAllSyncedDocumentsRequest>
{
    public GetAllSyncedDocumentsRequestValidator()
    {
        RuleFor(x => x.PageNumber).GreaterThanOrEqualTo(1);
        // Page size is bounded to 1 through 100, so a page of 101 fails validation.
        RuleFor(x => x.PageSize).GreaterThanOrEqualTo(1).LessThanOrEqualTo(100);
        // Null or empty search text skips the length check; only text over 200 characters fails.
        RuleFor(x => x.SearchString).MaximumLength(200).When(x => !string.IsNullOrEmpty(x.SearchString));
        // Role IDs longer than 450 characters are rejected.
        RuleFor(x => x.RoleId).MaximumLength(450).When(x => !string.IsNullOrEmpty(x.RoleId));
    }
}

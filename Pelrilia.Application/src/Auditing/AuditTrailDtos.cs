/*
 * Shapes audit data for display and for queries. AuditTrailDto is one audit entry, enriched with a
 * user name, a relative time text, a readable key and a list of per-property AuditChangeDto items.
 * AuditTrailFilterRequest is a MediatR request whose filters, sort and paging produce a
 * PaginationResponse of those entries.
 */
using Pelrilia.Application.Common.Models;
using MediatR;

namespace Pelrilia.Application.Auditing;

public class AuditTrailDto
{
    public Guid Id { get; set; }
    public Guid UserId { get; set; }
    public string? UserName { get; set; }
    public string? Type { get; set; }
    public string? TableName { get; set; }
    public DateTime DateTime { get; set; }
    public string? TimeAgo { get; set; }
    public List<AuditChangeDto>? Changes { get; set; }
    public string? PrimaryKey { get; set; }
    public string? PrimaryKeyDisplay { get; set; }
}

public class AuditChangeDto
{
    public string? PropertyName { get; set; }
    public string? PropertyDisplayName { get; set; }
    public string? OldValue { get; set; }
    public string? NewValue { get; set; }
    public string? OldValueDisplay { get; set; }
    /// <summary>
    /// Each change keeps the raw old and new values next to their display forms. IsSensitive flags
    /// properties whose values are marked as sensitive.
    /// </summary>
    public string? NewValueDisplay { get; set; }
    public bool IsSensitive { get; set; }
}

public class AuditTrailFilterRequest : IRequest<PaginationResponse<AuditTrailDto>>
{
    public string? TableName { get; set; }
    public string? UserId { get; set; }
    public DateTime? StartDate { get; set; }
    public DateTime? EndDate { get; set; }
    public string? SearchTerm { get; set; }
    /// <summary>
    /// With no values set, the request asks for the first page of ten entries.
    /// </summary>
    public int PageNumber { get; set; } = 1;
    public int PageSize { get; set; } = 10;
    /// <summary>
    /// Sorting defaults to the DateTime property, newest first, because SortDescending starts as
    /// true.
    /// </summary>
    public string SortBy { get; set; } = "DateTime";
    public bool SortDescending { get; set; } = true;
}

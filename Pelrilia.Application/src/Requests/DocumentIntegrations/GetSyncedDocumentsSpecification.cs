/*
 * Builds queries for one integration's synced documents in a tenant, loading each document's
 * folder and publication category, with optional access, search, folder, category and date
 * filters, ordered newest SyncedAt first. The request constructor returns all matches, while the
 * parameter constructor adds paging. Both apply the allowed-id restriction through the same helper
 * before the other filters. Unlike the cross-integration specification, neither constructor
 * excludes deleted documents.
 */
using Ardalis.Specification;
using Pelrilia.Core.Domain.Schema;

namespace Pelrilia.Application.Requests.DocumentIntegrations;

/// <summary>
/// Specification to get synced documents for an integration with optional filtering
/// </summary>
public class GetSyncedDocumentsSpecification : Specification<SyncedDocument>
{
    public GetSyncedDocumentsSpecification(
        GetSyncedDocumentsQuery request,
        string tenant,
        IReadOnlyCollection<Guid>? allowedDocumentIds = null)
    {
        Query.Include(sd => sd.Folder)
             .Include(sd => sd.PublicationCategory)
             .Where(sd => sd.IntegrationId == request.IntegrationId && sd.TenantId == tenant);

        ApplyAllowedDocumentIdsFilter(allowedDocumentIds);

        if (!string.IsNullOrWhiteSpace(request.SearchString))
        {
            // Case-insensitive substring match: "  Invoice" becomes "invoice" and matches a Title
            // or FileName containing "INVOICE"; null values never match.
            var search = request.SearchString.Trim().ToLower();
            Query.Where(sd => (sd.Title != null && sd.Title.ToLower().Contains(search)) ||
                             (sd.FileName != null && sd.FileName.ToLower().Contains(search)));
        }

        if (request.FolderId.HasValue)
        {
            // Each optional filter is added only when the request value is present, narrowing the
            // results further.
            Query.Where(sd => sd.FolderId == request.FolderId.Value);
        }

        if (request.PublicationCategoryId.HasValue)
        {
            Query.Where(sd => sd.PublicationCategoryId == request.PublicationCategoryId.Value);
        }

        if (request.SyncedAfter.HasValue)
        {
            // A SyncedAt equal to SyncedAfter is included.
            Query.Where(sd => sd.SyncedAt >= request.SyncedAfter.Value);
        }

        // Order by most recently synced first
        Query.OrderByDescending(sd => sd.SyncedAt);
    }

    /// <summary>
    /// One page of pageSize documents, ordered newest SyncedAt first.
    /// </summary>
    public GetSyncedDocumentsSpecification(
        Guid integrationId,
        int pageNumber,
        int pageSize,
        string searchString,
        Guid? folderId,
        Guid? publicationCategoryId,
        DateTime? syncedAfter,
        string tenant,
        IReadOnlyCollection<Guid>? allowedDocumentIds = null)
    {
        Query.Include(sd => sd.Folder)
             .Include(sd => sd.PublicationCategory)
             .Where(sd => sd.IntegrationId == integrationId && sd.TenantId == tenant);

        ApplyAllowedDocumentIdsFilter(allowedDocumentIds);

        if (!string.IsNullOrWhiteSpace(searchString))
        {
            var search = searchString.Trim().ToLower();
            Query.Where(sd => (sd.Title != null && sd.Title.ToLower().Contains(search)) ||
                             (sd.FileName != null && sd.FileName.ToLower().Contains(search)));
        }

        if (folderId.HasValue)
        {
            Query.Where(sd => sd.FolderId == folderId.Value);
        }

        if (publicationCategoryId.HasValue)
        {
            Query.Where(sd => sd.PublicationCategoryId == publicationCategoryId.Value);
        }

        if (syncedAfter.HasValue)
        {
            Query.Where(sd => sd.SyncedAt >= syncedAfter.Value);
        }

        // Order by most recently synced first
        Query.OrderByDescending(sd => sd.SyncedAt);
        // Paging is one-based: page 1 with size 25 skips 0 and takes 25, and page 4 skips 75.
        Query.Skip((pageNumber - 1) * pageSize).Take(pageSize);
    }

    /// <summary>
    /// Null leaves the query unrestricted. An empty collection adds an always-false condition, so
    /// nothing is returned rather than everything. Otherwise only the listed Ids match, reusing the
    /// collection when it already implements IList.
    /// </summary>
    private void ApplyAllowedDocumentIdsFilter(IReadOnlyCollection<Guid>? allowedDocumentIds)
    {
        if (allowedDocumentIds is null)
        {
            return;
        }

        if (allowedDocumentIds.Count == 0)
        {
            Query.Where(_ => false);
            return;
        }

        var ids = allowedDocumentIds as IList<Guid> ?? allowedDocumentIds.ToList();
        Query.Where(sd => ids.Contains(sd.Id));
    }
}

/*
 * Builds one page of a tenant's non-deleted synced documents across integrations, loading each
 * document's folder, its integration with that integration's operator, and its publication
 * category. Optional filters from the caller and the request are added as AND conditions, then
 * rows are sorted newest SyncedAt first and paged.
 */
using Ardalis.Specification;
using Pelrilia.Core.Domain.Schema;

namespace Pelrilia.Application.Requests.DocumentIntegrations;

/// <summary>
/// Specification to get all synced documents across integrations with optional filtering
/// </summary>
public class GetAllSyncedDocumentsSpecification : Specification<SyncedDocument>
{
    public GetAllSyncedDocumentsSpecification(
        GetAllSyncedDocumentsRequest request,
        string tenant,
        Guid? operatorId = null,
        IReadOnlyCollection<Guid>? allowedDocumentIds = null)
    {
        Query.Include(sd => sd.Folder)
             .Include(sd => sd.Integration)
                .ThenInclude(i => i!.Operator)
             .Include(sd => sd.PublicationCategory)
             .Where(sd => sd.TenantId == tenant);

        if (operatorId.HasValue)
        {
            Query.Where(sd => sd.Integration!.OperatorId == operatorId.Value);
        }

        // Null means no restriction, while an empty collection means the caller may see nothing,
        // so the query matches no rows.
        if (allowedDocumentIds is not null)
        {
            if (allowedDocumentIds.Count == 0)
            {
                Query.Where(_ => false);
            }
            else
            {
                // Reuses the collection when it is already a list, otherwise copies it once.
                var ids = allowedDocumentIds as IList<Guid> ?? allowedDocumentIds.ToList();
                Query.Where(sd => ids.Contains(sd.Id));
            }
        }

        if (request.IntegrationId.HasValue)
        {
            Query.Where(sd => sd.IntegrationId == request.IntegrationId.Value);
        }

        if (request.FolderId.HasValue)
        {
            Query.Where(sd => sd.FolderId == request.FolderId.Value);
        }

        if (request.PublicationCategoryId.HasValue)
        {
            Query.Where(sd => sd.PublicationCategoryId == request.PublicationCategoryId.Value);
        }

        if (!string.IsNullOrWhiteSpace(request.SearchString))
        {
            // Trimmed and lowercased, then compared with lowercased Title and FileName, so "
            // Report " matches "Q1 REPORT.pdf"; null fields are skipped.
            var search = request.SearchString.Trim().ToLower();
            Query.Where(sd => (sd.Title != null && sd.Title.ToLower().Contains(search)) ||
                             (sd.FileName != null && sd.FileName.ToLower().Contains(search)));
        }

        if (request.SyncedAfter.HasValue)
        {
            Query.Where(sd => sd.SyncedAt >= request.SyncedAfter.Value);
        }

        if (request.IsEnabledForMobile.HasValue)
        {
            Query.Where(sd => sd.IsEnabledForMobile == request.IsEnabledForMobile.Value);
        }

        Query.Where(sd => !sd.IsDeleted);
        Query.OrderByDescending(sd => sd.SyncedAt);
        // Page numbers start at 1: page 3 with size 20 skips 40 rows and takes 20.
        Query.Skip((request.PageNumber - 1) * request.PageSize).Take(request.PageSize);
    }
}

using Ardalis.Specification;
using Pelrilia.Core.Domain.Schema;

namespace Pelrilia.Application.Requests.Mobile;

/// <summary>
/// Rows for the caller's operator synced strictly after the given time, oldest sync first, at
/// most pageSize rows, so that the next page goes on after the newest sync of this one.
/// </summary>
public class GetDocumentsSyncedAfterSpecification : Specification<SyncedDocument>
{
    public GetDocumentsSyncedAfterSpecification(
        Guid operatorId,
        DateTime syncedAfter,
        int pageSize,
        bool includeDeleted = false,
        IReadOnlyCollection<Guid>? allowedDocumentIds = null)
    {
        // Deleted rows are kept only on request, so a client can learn of removals since its last
        // sync.
        if (includeDeleted)
        {
            Query
                .Where(d => d.Integration.OperatorId == operatorId && d.SyncedAt > syncedAfter && d.IsEnabledForMobile);
        }
        else
        {
            Query
                .Where(d => d.Integration.OperatorId == operatorId && d.SyncedAt > syncedAfter && !d.IsDeleted && d.IsEnabledForMobile);
        }

        // Runs before ordering and paging, so the page limit counts only rows the user may see.
        ApplyRoleDocumentFilter(allowedDocumentIds);

        Query
            .OrderBy(d => d.SyncedAt)
            .Take(pageSize)
            .Include(d => d.Folder); // Include folder for path info
    }

    /// <summary>
    /// When a list of allowed document ids is given, only rows tied to one of those documents are returned.
    /// </summary>
    private void ApplyRoleDocumentFilter(IReadOnlyCollection<Guid>? allowedDocumentIds)
    {
        if (allowedDocumentIds == null)
            return;
        if (allowedDocumentIds.Count == 0)
        {
            // An empty allowed list returns nothing; a null list means no role filter at all.
            Query.Where(_ => false);
            return;
        }

        // Reuses the collection when it already is a list, avoiding a copy for the Contains
        // translation.
        var ids = allowedDocumentIds as IList<Guid> ?? allowedDocumentIds.ToList();
        Query.Where(d => ids.Contains(d.Id));
    }
}

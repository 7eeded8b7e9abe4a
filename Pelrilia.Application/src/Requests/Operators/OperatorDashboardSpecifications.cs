/*
 * Defines the query specifications behind an operator's dashboard. These cover counts of live
 * occurrences, contacts, links and documents, the operator's document integrations sorted by name,
 * and the latest synced documents, Jotform forms and occurrences, each list capped at a given
 * number. Every spec filters by operator id and by tenant. Some add the tenant condition only when
 * a tenant id is supplied, while the Jotform list and the contact, link and document counts always
 * compare it.
 */
using Ardalis.Specification;
using Pelrilia.Core.Domain.Schema;
using Pelrilia.Domain.Schema;

namespace Pelrilia.Application.Requests.Operators;

public class CountOccurrencesByOperatorSpecification : Specification<Domain.Schema.Occurrence>
{
    public CountOccurrencesByOperatorSpecification(Guid operatorId, string tenantId)
    {
        // Occurrences with a DeletedOn value are treated as deleted and left out.
        Query.Where(o => o.OperatorId == operatorId && o.DeletedOn == null);

        if (!string.IsNullOrEmpty(tenantId))
        {
            Query.Where(o => o.TenantId == tenantId);
        }
    }
}

public class ListDocumentIntegrationsByOperatorSpecification : Specification<DocumentIntegration>
{
    public ListDocumentIntegrationsByOperatorSpecification(Guid operatorId, string tenantId)
    {
        Query.Where(i => i.OperatorId == operatorId);

        if (!string.IsNullOrEmpty(tenantId))
        {
            Query.Where(i => i.TenantId == tenantId);
        }

        Query.OrderBy(i => i.Name);
    }
}

public class RecentSyncedDocumentsByOperatorSpecification : Specification<SyncedDocument>
{
    public RecentSyncedDocumentsByOperatorSpecification(Guid operatorId, string tenantId, int take)
    {
        // The operator is matched through the included Integration instead of a field on the
        // document, and documents flagged deleted or lacking a publication category are skipped.
        Query
            .Include(d => d.Integration)
            .Where(d => !d.IsDeleted && d.PublicationCategoryId != null && d.Integration.OperatorId == operatorId);

        if (!string.IsNullOrEmpty(tenantId))
        {
            Query.Where(d => d.TenantId == tenantId);
        }

        // Newest SyncedAt comes first and only the first take rows are kept; for example, take 5
        // returns the five most recently synced documents.
        Query
            .OrderByDescending(d => d.SyncedAt)
            .Take(take);
    }
}

public class RecentJotformFormsByOperatorSpecification : Specification<JotformForm>
{
    public RecentJotformFormsByOperatorSpecification(Guid operatorId, string tenant, int take)
    {
        // Keeps forms whose status is not DELETED and that are flagged as training, as a form, or
        // as both.
        Query
            .Where(f => 
                f.OperatorId == operatorId &&
                f.TenantId == tenant &&
                f.Status != "DELETED" &&
                (f.IsTraining || f.IsForm));

        Query
            .OrderByDescending(f => f.LastSyncedAt)
            .Take(take);
    }
}

public class RecentOccurrencesByOperatorSpecification : Specification<Domain.Schema.Occurrence>
{
    public RecentOccurrencesByOperatorSpecification(Guid operatorId, string tenantId, int take)
    {
        Query.Where(o => o.OperatorId == operatorId && o.DeletedOn == null);

        if (!string.IsNullOrEmpty(tenantId))
        {
            Query.Where(o => o.TenantId == tenantId);
        }

        // Most recently created occurrences come first, limited to take rows.
        Query.OrderByDescending(o => o.CreatedOn)
             .Take(take);
    }
}

// Specifications for counting
public class CountContactsByOperatorSpecification : Specification<OperatorContact>
{
    public CountContactsByOperatorSpecification(Guid operatorId, string tenant)
    {
        // Only active contacts of type Operator or Quick are counted, and every other type is
        // ignored.
        Query.Where(c => c.OperatorId == operatorId && c.TenantId == tenant && c.IsActive && (c.Type == "Operator" || c.Type == "Quick"));
    }
}

public class CountLinksByOperatorSpecification : Specification<OperatorLink>
{
    public CountLinksByOperatorSpecification(Guid operatorId, string tenant)
    {
        Query.Where(l => l.OperatorId == operatorId && l.TenantId == tenant && l.IsActive);
    }
}

public class CountDocumentsByOperatorSpecification : Specification<SyncedDocument>
{
    public CountDocumentsByOperatorSpecification(Guid operatorId, string tenant)
    {
        // Uses the same document conditions as the recent-documents list, but always compares the
        // tenant and counts every match instead of a latest slice.
        Query.Include(d => d.Integration)
             .Where(d => d.Integration.OperatorId == operatorId && d.TenantId == tenant && !d.IsDeleted && d.PublicationCategoryId != null);
    }
}

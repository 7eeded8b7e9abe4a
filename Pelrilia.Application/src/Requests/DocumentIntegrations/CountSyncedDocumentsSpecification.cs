/*
 * Builds a filter for counting a tenant's documents synced at or after a given date, optionally
 * narrowed to the integrations of one operator.
 */
using Ardalis.Specification;
using Pelrilia.Core.Domain.Schema;

namespace Pelrilia.Application.Requests.DocumentIntegrations;

/// <summary>
/// Specification to count synced documents with optional filtering
/// </summary>
public class CountSyncedDocumentsSpecification : Specification<SyncedDocument>
{
    public CountSyncedDocumentsSpecification(string tenant, DateTime sinceDate, Guid? operatorId = null)
    {
        Query.Where(sd => sd.TenantId == tenant && sd.SyncedAt >= sinceDate);

        if (operatorId.HasValue)
        {
            // Documents with no integration drop out whenever an operator is given.
            Query.Where(sd => sd.Integration != null && sd.Integration.OperatorId == operatorId.Value);
        }
    }
}

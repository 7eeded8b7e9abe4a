using Ardalis.Specification;
using Pelrilia.Core.Domain.Schema;

namespace Pelrilia.Application.Requests.Dashboard;

/// <summary>
/// Especificación para contar documentos sincronizados por integración
/// Filtra por tenant
/// </summary>
public class CountDocumentsByIntegrationSpecification : Specification<SyncedDocument>
{
    /// <summary>
    /// The argument order is integrationId then tenant, which is the reverse of the other specs.
    /// All matching documents are selected.
    /// </summary>
    public CountDocumentsByIntegrationSpecification(Guid integrationId, string tenant)
    {
        Query
            .Where(d => d.TenantId == tenant && d.IntegrationId == integrationId);
    }
}

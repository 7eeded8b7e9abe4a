using Ardalis.Specification;
using Pelrilia.Core.Domain.Schema;

namespace Pelrilia.Application.Services;

/// <summary>
///     Retrieves role-document access entries for a specific role and set of documents.
/// </summary>
public class RoleDocumentAccessByRoleAndDocumentsSpecification : Specification<RoleDocumentAccess>
{
    /// <summary>
    /// A document is matched only when role and tenant both match, so the same role id under
    /// another tenant grants nothing; an empty id set matches no rows.
    /// </summary>
    public RoleDocumentAccessByRoleAndDocumentsSpecification(string roleId, string tenantId, IReadOnlyCollection<Guid> documentIds)
    {
        Query.Where(x => x.RoleId == roleId && x.TenantId == tenantId && documentIds.Contains(x.DocumentId));
    }
}

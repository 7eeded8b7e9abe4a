/*
 * Query specifications that narrow role-document access records and form records to one operator.
 * The document specification treats the tenant as optional, while both form specifications always
 * compare the tenant exactly and leave out records whose status is "DELETED".
 */
using Pelrilia.Application.Common.Specification;
using Pelrilia.Core.Domain.Schema;

namespace Pelrilia.Application.Requests.Operators;

public class CountDocumentsByOperatorAndRoleSpecification : Specification<RoleDocumentAccess>
{
    public CountDocumentsByOperatorAndRoleSpecification(string roleId, Guid operatorId, string tenantId)
    {
        Query.Where(r => r.RoleId == roleId);

        // An empty or null tenant id skips both tenant filters, so access rows from every tenant
        // match. Otherwise the tenant must match on the access row and again on its document.
        if (!string.IsNullOrEmpty(tenantId))
        {
            Query.Where(r => r.TenantId == tenantId);
        }

        Query.Where(r => r.Document != null &&
            !r.Document.IsDeleted &&
            r.Document.PublicationCategoryId != null &&
            r.Document.Integration.OperatorId == operatorId);

        if (!string.IsNullOrEmpty(tenantId))
        {
            Query.Where(r => r.Document.TenantId == tenantId);
        }
    }
}

public class CountTrainingJotformFormsByOperatorSpecification : Specification<JotformForm>
{
    public CountTrainingJotformFormsByOperatorSpecification(Guid operatorId, string tenant)
    {
        Query.Where(f => f.OperatorId == operatorId &&
            f.TenantId == tenant &&
            f.IsTraining &&
            f.Status != "DELETED");
    }
}

public class CountMobileJotformFormsByOperatorSpecification : Specification<JotformForm>
{
    public CountMobileJotformFormsByOperatorSpecification(Guid operatorId, string tenant)
    {
        // Mobile forms are the non-training records flagged as forms, so a record flagged as both
        // form and training falls under the training specification instead.
        Query.Where(f => f.OperatorId == operatorId &&
            f.TenantId == tenant &&
            f.IsForm &&
            !f.IsTraining &&
            f.Status != "DELETED");
    }
}

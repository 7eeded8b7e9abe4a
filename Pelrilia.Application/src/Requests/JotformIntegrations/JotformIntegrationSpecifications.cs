using System;
using Ardalis.Specification;
using Pelrilia.Core.Domain.Schema;

namespace Pelrilia.Application.Requests.JotformIntegrations
{
    /// <summary>
    /// Specification for getting paginated Jotform integrations.
    /// </summary>
    public class GetJotformIntegrationsSpecification : Specification<JotformIntegration>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="GetJotformIntegrationsSpecification"/> class.
        /// </summary>
        public GetJotformIntegrationsSpecification(int pageNumber, int pageSize, string searchString, Guid? operatorId, bool? isActive, string tenant)
        {
            // Every query is limited to the caller's tenant first, so the other filters never see
            // another tenant's rows.
            Query.Where(ji => ji.TenantId == tenant);

            if (!string.IsNullOrWhiteSpace(searchString))
            {
                // The search string matches a substring of either the name or the base URL.
                Query.Where(ji => ji.Name.Contains(searchString) || ji.BaseUrl.Contains(searchString));
            }

            // A null operator ID means integrations for all operators in the tenant are returned.
            if (operatorId.HasValue)
            {
                Query.Where(ji => ji.OperatorId == operatorId.Value);
            }

            // Null returns both active and inactive integrations.
            if (isActive.HasValue)
            {
                Query.Where(ji => ji.IsActive == isActive.Value);
            }

            // The operator is loaded with each integration so the result can show it without a
            // second query.
            Query.Include(ji => ji.Operator);
            // Newest integrations come first, which keeps page contents stable as older rows
            // accumulate.
            Query.OrderByDescending(ji => ji.CreatedOn);
        }
    }

    /// <summary>
    /// Specification for getting a Jotform integration by ID.
    /// </summary>
    public class GetJotformIntegrationByIdSpecification : Specification<JotformIntegration>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="GetJotformIntegrationByIdSpecification"/> class.
        /// </summary>
        public GetJotformIntegrationByIdSpecification(Guid id, string tenant)
        {
            // Matching on tenant as well as ID means an ID from another tenant finds nothing.
            Query.Where(ji => ji.Id == id && ji.TenantId == tenant)
                 .Include(ji => ji.Operator);
        }
    }

    /// <summary>
    /// Specification for getting a Jotform integration by name and operator ID.
    /// </summary>
    public class GetJotformIntegrationByNameSpecification : Specification<JotformIntegration>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="GetJotformIntegrationByNameSpecification"/> class.
        /// </summary>
        public GetJotformIntegrationByNameSpecification(string name, Guid operatorId, string tenant)
        {
            // Name matching is exact and scoped to one operator in one tenant, so the same name
            // may exist under different operators.
            Query.Where(ji => ji.Name == name && ji.OperatorId == operatorId && ji.TenantId == tenant);
        }
    }

    /// <summary>
    /// Specification for getting active Jotform integration by operator ID.
    /// </summary>
    public class GetActiveJotformIntegrationByOperatorSpecification : Specification<JotformIntegration>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="GetActiveJotformIntegrationByOperatorSpecification"/> class.
        /// </summary>
        public GetActiveJotformIntegrationByOperatorSpecification(Guid operatorId, string tenant)
        {
            // Only active integrations for the operator are matched; more than one may match, as
            // uniqueness is not enforced here.
            Query.Where(ji => ji.OperatorId == operatorId && ji.TenantId == tenant && ji.IsActive);
        }
    }

    /// <summary>
    /// Specification for getting all active Jotform integrations.
    /// </summary>
    public class GetAllActiveJotformIntegrationsSpecification : Specification<JotformIntegration>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="GetAllActiveJotformIntegrationsSpecification"/> class.
        /// </summary>
        public GetAllActiveJotformIntegrationsSpecification()
        {
            // This query has no tenant filter, so it returns active integrations across all
            // tenants.
            Query.Where(ji => ji.IsActive);
        }
    }
}

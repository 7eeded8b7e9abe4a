using Ardalis.Specification;
using Pelrilia.Core.Domain.Schema;

namespace Pelrilia.Application.Requests.Forms;

/// <summary>
/// Specification to get a Jotform form by external ID and operator
/// </summary>
public class GetJotformFormByExternalIdSpecification : Specification<JotformForm>
{
    public GetJotformFormByExternalIdSpecification(Guid operatorId, string externalFormId)
    {
        Query.Where(f => f.OperatorId == operatorId && f.ExternalFormId == externalFormId);
    }
}

using Ardalis.Specification;
using Pelrilia.Core.Domain.Schema;

namespace Pelrilia.Application.Requests.Forms;

/// <summary>
/// Specification to get a Jotform form by external ID only (no operator filter)
/// </summary>
public class GetJotformFormByExternalIdOnlySpecification : Specification<JotformForm>
{
    public GetJotformFormByExternalIdOnlySpecification(string externalFormId)
    {
        Query.Where(f => f.ExternalFormId == externalFormId);
    }
}

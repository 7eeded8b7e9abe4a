using Ardalis.Specification;
using Pelrilia.Core.Domain.Schema;

namespace Pelrilia.Application.Services;

/// <summary>
///     Specification to find the default folder for an integration.
/// </summary>
public class GetDefaultFolderSpecification : Specification<DocumentIntegrationFolder>
{
    /// <summary>
    /// The default folder is the one whose path is exactly "/"; paths are compared as stored, with
    /// no trimming or normalising.
    /// </summary>
    public GetDefaultFolderSpecification(Guid integrationId)
    {
        Query.Where(f => f.IntegrationId == integrationId && f.Path == "/");
    }
}

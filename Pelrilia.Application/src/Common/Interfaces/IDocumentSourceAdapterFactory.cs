using Pelrilia.Core.Domain.Schema;
using Pelrilia.Application.Common.Interfaces;

namespace Pelrilia.Application.Common.Interfaces;

/// <summary>
/// Factory for creating document source adapters based on the provider type.
/// </summary>
public interface IDocumentSourceAdapterFactory : ITransientService
{
    /// <summary>
    /// Creates the appropriate document source adapter for the given integration.
    /// </summary>
    /// <param name="integration">The document integration configuration</param>
    /// <returns>The appropriate document source adapter</returns>
    IDocumentSourceAdapter CreateAdapter(DocumentIntegration integration);
}

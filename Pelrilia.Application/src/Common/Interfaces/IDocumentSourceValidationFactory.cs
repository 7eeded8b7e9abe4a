namespace Pelrilia.Application.Common.Interfaces;

/// <summary>
/// Interface for creating document source adapters for validation without requiring a full integration object.
/// </summary>
public interface IDocumentSourceValidationFactory
{
    /// <summary>
    /// Creates a document source adapter for validation purposes.
    /// </summary>
    /// <param name="provider">The provider type (ifly, jotform, etc.)</param>
    /// <param name="baseUrl">The base URL for the API</param>
    /// <param name="username">The username for authentication</param>
    /// <param name="password">The password for authentication</param>
    /// <param name="apiKey">Optional API key if provider uses API-based auth</param>
    /// <returns>The appropriate document source adapter</returns>
    IDocumentSourceAdapter CreateValidationAdapter(
        string provider,
        string baseUrl,
        string username,
        string password,
        string? apiKey = null);
}

namespace Pelrilia.Application.Common.Interfaces;

/// <summary>
/// Interface for rate limiting API requests to external services.
/// Allows configuring different rate limits per provider.
/// </summary>
public interface IRateLimiter : ITransientService
{
    /// <summary>
    /// Waits if necessary to ensure we don't exceed the rate limit for the specified provider.
    /// </summary>
    /// <param name="provider">The provider name (e.g., "Jotform", "iFly")</param>
    /// <param name="cancellationToken">Cancellation token</param>
    Task WaitIfNeededAsync(string provider, CancellationToken cancellationToken = default);
}

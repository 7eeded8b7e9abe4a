/*
 * Declares a key-based cache with both synchronous and asynchronous forms of get, set, refresh and
 * remove. Set and SetAsync take an optional sliding expiration, and every async method accepts a
 * cancellation token.
 */
namespace Pelrilia.Application.Common.Caching;
public interface ICacheService
{
    T Get<T>(string key);
    Task<T> GetAsync<T>(string key, CancellationToken token = default);
    void Refresh(string key);
    Task RefreshAsync(string key, CancellationToken token = default);
    void Remove(string key);
    Task RemoveAsync(string key, CancellationToken token = default);
    void Set<T>(string key, T value, TimeSpan? slidingExpiration = null);
    Task SetAsync<T>(string key, T value, TimeSpan? slidingExpiration = null, CancellationToken cancellationToken = default);
}

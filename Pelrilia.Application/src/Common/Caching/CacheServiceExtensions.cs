using Pelrilia.Application.Common.Caching;

namespace Pelrilia.Application.Common.Caching;

public static class CacheServiceExtensions
{
    /// <summary>
    ///     Gets a value from the cache, or sets it using the provided callback if it doesn't exist.
    /// </summary>
    /// <typeparam name="T">The type of the value.</typeparam>
    /// <param name="cache">The cache service.</param>
    /// <param name="key">The cache key.</param>
    /// <param name="getItemCallback">The callback to get the value if it's not in the cache.</param>
    /// <param name="slidingExpiration">Optional sliding expiration.</param>
    /// <returns>The cached or newly created value.</returns>
    public static T GetOrSet<T>(this ICacheService cache, string key, Func<T> getItemCallback, TimeSpan? slidingExpiration = null)
    {
        // A cached null cannot be told apart from a miss, so a stored null or default-valued entry
        // always falls through to the callback.
        T? value = cache.Get<T>(key);
        if (!EqualityComparer<T>.Default.Equals(value, default))
            return value;

        value = getItemCallback();
        // Null results are never stored, so a callback that returns null runs again on every call
        // for the same key.
        if (value is not null)
            cache.Set(key, value, slidingExpiration);

        return value;
    }

    /// <summary>
    ///     Gets a value from the cache, or sets it using the provided asynchronous callback if it doesn't exist.
    /// </summary>
    /// <typeparam name="T">The type of the value.</typeparam>
    /// <param name="cache">The cache service.</param>
    /// <param name="key">The cache key.</param>
    /// <param name="getItemCallback">The asynchronous callback to get the value if it's not in the cache.</param>
    /// <param name="slidingExpiration">Optional sliding expiration.</param>
    /// <param name="cancellationToken">Optional cancellation token.</param>
    /// <returns>The cached or newly created value.</returns>
    public static async Task<T> GetOrSetAsync<T>(
        this ICacheService cache,
        string key,
        Func<Task<T>> getItemCallback,
        TimeSpan? slidingExpiration = null,
        CancellationToken cancellationToken = default)
    {
        T? value = await cache.GetAsync<T>(key, cancellationToken);
        if (!EqualityComparer<T>.Default.Equals(value, default))
            return value;

        // Read and write are not atomic: two concurrent callers on a cold key may both run the
        // callback, and the last write wins.
        value = await getItemCallback();
        // A null result is returned without being cached, so the next call with this key runs the
        // callback again.
        if (value is not null)
            await cache.SetAsync(key, value, slidingExpiration, cancellationToken);

        return value;
    }
}

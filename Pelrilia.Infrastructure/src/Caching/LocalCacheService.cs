/*
 * Implements the cache interface over IMemoryCache, so entries live in this process only; the
 * async methods run synchronously and return completed tasks. CacheKeyService builds the keys that
 * keep one tenant's entries apart from another's.
 */
using Microsoft.Extensions.Caching.Memory;
using Pelrilia.Application.Common.Caching;
using Pelrilia.Application.Common.Interfaces;

namespace Pelrilia.Infrastructure.Caching;

/// <summary>
/// ICacheService over the process's memory cache.
/// </summary>
public class LocalCacheService : ICacheService
{
    private readonly IMemoryCache _cache;

    public LocalCacheService(IMemoryCache cache) => _cache = cache;

    /// <summary>
    /// A missing key gives default(T), which is null for reference types, despite the non-null
    /// return.
    /// </summary>
    public T Get<T>(string key) => _cache.Get<T>(key)!;

    public Task<T> GetAsync<T>(string key, CancellationToken token = default) => Task.FromResult(Get<T>(key));

    /// <summary>
    /// Reading the entry is what resets its sliding expiration; the value itself is discarded.
    /// </summary>
    public void Refresh(string key) => _cache.TryGetValue(key, out _);

    public Task RefreshAsync(string key, CancellationToken token = default)
    {
        Refresh(key);
        return Task.CompletedTask;
    }

    public void Remove(string key) => _cache.Remove(key);

    public Task RemoveAsync(string key, CancellationToken token = default)
    {
        Remove(key);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Every entry slides, by ten minutes when no expiration is given: each read pushes removal
    /// back, and an entry left unread for that long is dropped.
    /// </summary>
    public void Set<T>(string key, T value, TimeSpan? slidingExpiration = null) =>
        _cache.Set(key, value, new MemoryCacheEntryOptions { SlidingExpiration = slidingExpiration ?? TimeSpan.FromMinutes(10) });

    public Task SetAsync<T>(string key, T value, TimeSpan? slidingExpiration = null, CancellationToken cancellationToken = default)
    {
        Set(key, value, slidingExpiration);
        return Task.CompletedTask;
    }
}

/// <summary>
/// Cache keys are "{tenant}-{name}-{id}", so tenants never share an entry.
/// </summary>
public class CacheKeyService : ICacheKeyService
{
    private readonly Finbuckle.MultiTenant.Abstractions.ITenantInfo _currentTenant;

    public CacheKeyService(Finbuckle.MultiTenant.Abstractions.ITenantInfo currentTenant) => _currentTenant = currentTenant;

    /// <summary>
    /// With tenant "t1", GetCacheKey("permissions", 42) gives "t1-permissions-42"; with
    /// includeTenantId false it gives "GLOBAL-permissions-42".
    /// </summary>
    public string GetCacheKey(string name, object id, bool includeTenantId = true) =>
        includeTenantId ? $"{_currentTenant.Id}-{name}-{id}" : $"GLOBAL-{name}-{id}";
}

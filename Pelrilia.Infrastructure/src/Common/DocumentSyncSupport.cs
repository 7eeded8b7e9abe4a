/*
 * Holds process-wide coordination for document syncs: RateLimiter spaces requests per provider
 * name, and SyncLockService lets only one holder work on an integration at a time. Both keep their
 * state in static dictionaries, shared by all instances in this process but not across processes.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Configuration;
using Pelrilia.Application.Common.Interfaces;

namespace Pelrilia.Infrastructure.Common;

/// <summary>
/// Spaces the calls to one provider at least DocumentSources:{provider}:MinRequestIntervalMs apart
/// (default 100), across every sync of this process.
/// </summary>
public class RateLimiter : IRateLimiter
{
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> Gates = new(StringComparer.OrdinalIgnoreCase);
    private static readonly ConcurrentDictionary<string, DateTime> NextAllowed = new(StringComparer.OrdinalIgnoreCase);
    private readonly IConfiguration _config;

    public RateLimiter(IConfiguration config) => _config = config;

    public async Task WaitIfNeededAsync(string provider, CancellationToken cancellationToken = default)
    {
        var interval = TimeSpan.FromMilliseconds(_config.GetValue($"DocumentSources:{provider}:MinRequestIntervalMs", 100));
        var gate = Gates.GetOrAdd(provider, _ => new SemaphoreSlim(1, 1));
        // The per-provider semaphore is held through the delay, so callers queue up and each one
        // waits for the one before it.
        await gate.WaitAsync(cancellationToken);
        try
        {
            var wait = NextAllowed.GetValueOrDefault(provider) - DateTime.UtcNow;
            if (wait > TimeSpan.Zero)
            {
                await Task.Delay(wait, cancellationToken);
            }

            // Example with a 100 ms interval: a call at t=0 sets the next slot to 100 ms; a call
            // at t=30 waits 70 ms, then sets the next slot to about 200 ms.
            NextAllowed[provider] = DateTime.UtcNow + interval;
        }
        finally
        {
            gate.Release();
        }
    }
}

/// <summary>
/// One sync per integration at a time in this process; disposing the handle releases it.
/// </summary>
public class SyncLockService : ISyncLockService
{
    private static readonly ConcurrentDictionary<Guid, byte> Held = new();

    /// <summary>
    /// TryAdd fails when the id is already held, which gives null; the caller must dispose the
    /// handle to free the id for the next sync.
    /// </summary>
    public Task<IAsyncDisposable?> TryAcquireAsync(Guid integrationId, CancellationToken cancellationToken = default) =>
        Task.FromResult<IAsyncDisposable?>(Held.TryAdd(integrationId, 0) ? new Handle(integrationId) : null);

    private sealed class Handle(Guid integrationId) : IAsyncDisposable
    {
        public ValueTask DisposeAsync()
        {
            Held.TryRemove(integrationId, out _);
            return ValueTask.CompletedTask;
        }
    }
}

public class TransactionManager : ITransactionManager
{
}

using Hangfire.Server;

namespace Pelrilia.Infrastructure.BackgroundJobs;

/// <summary>
/// Keeps the running job's PerformContext while its services are built, so that a service taking
/// one (DocumentSyncService, for the sync log's job id) gets it.
/// </summary>
internal sealed class PerformContextFilter : IServerFilter
{
    internal static readonly AsyncLocal<PerformContext?> Current = new();

    public void OnPerforming(PerformingContext context) => Current.Value = context;

    public void OnPerformed(PerformedContext context) => Current.Value = null;
}

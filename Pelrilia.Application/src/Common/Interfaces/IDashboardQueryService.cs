/*
 * Every query takes the tenant explicitly. The time-based queries also take now as a parameter
 * instead of reading the clock, so their results depend on the instant the caller supplies.
 */
using Pelrilia.Application.Dto;
using Pelrilia.Application.Common.Interfaces;

namespace Pelrilia.Application.Common.Interfaces;

/// <summary>
/// Provides dashboard KPI data from live document and integration queries.
/// </summary>
public interface IDashboardQueryService : IScopedService
{
    Task<DashboardKpisDto> GetKpisAsync(string tenant, DateTime now, CancellationToken cancellationToken = default);

    Task<DashboardIntegrationsOverviewDto> GetIntegrationsOverviewAsync(
        string tenant,
        DateTime now,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// rangeDays sets how many days of activity are requested, relative to the supplied now.
    /// </summary>
    Task<List<DashboardSyncActivityDto>> GetSyncActivityAsync(
        string tenant,
        int rangeDays,
        DateTime now,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Failures are asked for by tenant alone, with no time reference.
    /// </summary>
    Task<List<DashboardSyncFailureDto>> GetSyncFailuresAsync(
        string tenant,
        CancellationToken cancellationToken = default);
}

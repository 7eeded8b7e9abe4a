/*
 * Serves read-only dashboard data over HTTP GET. One endpoint returns everything at once, and four
 * others each return one section so a client can fetch them in parallel. Every action starts a
 * stopwatch and logs a start message. It then hands its request object and a success message to
 * the inherited ExecuteTypedRequestAsync, typed with the expected result. Finally it logs the
 * elapsed milliseconds and returns that call's IActionResult unchanged. All five actions require
 * the same "View" on "Dashboard" permission, so granting it opens every section together.
 */
using Microsoft.AspNetCore.Mvc;
using NSwag.Annotations;
using System.Diagnostics;
using Pelrilia.Application.Common.Response;
using Pelrilia.Application.Dto;
using Pelrilia.Application.Requests.Dashboard;
using Pelrilia.Infrastructure.Auth.Permissions;

namespace Pelrilia.Host.Controllers.Observability;

/// <summary>
/// Adds no state beyond the logger; the request execution each action relies on is inherited from
/// ObservabilityBaseController.
/// </summary>
public class DashboardController : ObservabilityBaseController
{
    /// <summary>
    /// Used only for the paired start and completion messages; each message names its action in
    /// literal text, so logs for one endpoint can be found by that name.
    /// </summary>
    private readonly ILogger<DashboardController> _logger;

    public DashboardController(ILogger<DashboardController> logger)
    {
        _logger = logger;
    }

    [HttpGet]
    [MustHavePermission("View", "Dashboard")]
    [OpenApiOperation("Get full dashboard (all sections).", "Returns all dashboard data in one response. For better performance, use the split endpoints and call them in parallel.")]
    [ProducesResponseType(typeof(ApiResponse<DashboardDto>), 200)]
    [ProducesResponseType(typeof(ApiResponse), 401)]
    [ProducesResponseType(typeof(ApiResponse), 403)]
    [ProducesResponseType(typeof(ApiResponse), 500)]
    public async Task<IActionResult> GetDashboard([FromQuery] GetDashboardRequest request)
    {
        // The stopwatch is read after the await, so the logged time covers the whole awaited
        // execution but not writing the response, which happens after the action returns.
        var sw = Stopwatch.StartNew();
        _logger.LogInformation("Dashboard request started: GetDashboard");
        var outcome = await ExecuteTypedRequestAsync<GetDashboardRequest, DashboardDto>(request, "Dashboard data retrieved successfully.");
        // If ExecuteTypedRequestAsync throws, this line is skipped, so a start message with no
        // matching completion message marks a request that ended in an exception.
        _logger.LogInformation("Dashboard request completed: GetDashboard in {ElapsedMs}ms", sw.ElapsedMilliseconds);
        // The outcome is passed through untouched, so any status code or body shaping comes from
        // ExecuteTypedRequestAsync rather than from this action.
        return outcome;
    }

    [HttpGet("kpis")]
    [MustHavePermission("View", "Dashboard")]
    [OpenApiOperation("Get dashboard KPIs only.", "Returns KPIs (users, sync stats). Call in parallel with other dashboard endpoints for faster load.")]
    [ProducesResponseType(typeof(ApiResponse<DashboardKpisDto>), 200)]
    [ProducesResponseType(typeof(ApiResponse), 401)]
    [ProducesResponseType(typeof(ApiResponse), 403)]
    [ProducesResponseType(typeof(ApiResponse), 500)]
    public async Task<IActionResult> GetKpis([FromQuery] GetDashboardKpisRequest request)
    {
        var sw = Stopwatch.StartNew();
        _logger.LogInformation("Dashboard request started: GetKpis");
        // The type arguments choose the response DTO and should stay in step with the type in this
        // action's 200 ProducesResponseType, or the OpenAPI schema will describe a different
        // payload than the one returned.
        var outcome = await ExecuteTypedRequestAsync<GetDashboardKpisRequest, DashboardKpisDto>(request, "KPIs retrieved.");
        _logger.LogInformation("Dashboard request completed: GetKpis in {ElapsedMs}ms", sw.ElapsedMilliseconds);
        return outcome;
    }

    [HttpGet("integrations-overview")]
    [MustHavePermission("View", "Dashboard")]
    [OpenApiOperation("Get integrations overview.", "Returns integration issues summary, banner, integration health top 5, and operator summary top 5.")]
    [ProducesResponseType(typeof(ApiResponse<DashboardIntegrationsOverviewDto>), 200)]
    [ProducesResponseType(typeof(ApiResponse), 401)]
    [ProducesResponseType(typeof(ApiResponse), 403)]
    [ProducesResponseType(typeof(ApiResponse), 500)]
    public async Task<IActionResult> GetIntegrationsOverview([FromQuery] GetDashboardIntegrationsOverviewRequest request)
    {
        var sw = Stopwatch.StartNew();
        _logger.LogInformation("Dashboard request started: GetIntegrationsOverview");
        var outcome = await ExecuteTypedRequestAsync<GetDashboardIntegrationsOverviewRequest, DashboardIntegrationsOverviewDto>(request, "Integrations overview retrieved.");
        _logger.LogInformation("Dashboard request completed: GetIntegrationsOverview in {ElapsedMs}ms", sw.ElapsedMilliseconds);
        return outcome;
    }

    [HttpGet("sync-activity")]
    [MustHavePermission("View", "Dashboard")]
    [OpenApiOperation("Get sync activity by day.", "Returns daily sync success/fail counts. Use rangeDays query param (default 7).")]
    [ProducesResponseType(typeof(ApiResponse<List<DashboardSyncActivityDto>>), 200)]
    [ProducesResponseType(typeof(ApiResponse), 401)]
    [ProducesResponseType(typeof(ApiResponse), 403)]
    [ProducesResponseType(typeof(ApiResponse), 500)]
    public async Task<IActionResult> GetSyncActivity([FromQuery] GetDashboardSyncActivityRequest request)
    {
        var sw = Stopwatch.StartNew();
        _logger.LogInformation("Dashboard request started: GetSyncActivity");
        // The result type is a list, one entry per item the handler produces, matching the List
        // type declared for the 200 response.
        var outcome = await ExecuteTypedRequestAsync<GetDashboardSyncActivityRequest, List<DashboardSyncActivityDto>>(request, "Sync activity retrieved.");
        _logger.LogInformation("Dashboard request completed: GetSyncActivity in {ElapsedMs}ms", sw.ElapsedMilliseconds);
        return outcome;
    }

    [HttpGet("sync-failures")]
    [MustHavePermission("View", "Dashboard")]
    [OpenApiOperation("Get recent sync failures.", "Returns sync failures in the last 24 hours (top 20).")]
    [ProducesResponseType(typeof(ApiResponse<List<DashboardSyncFailureDto>>), 200)]
    [ProducesResponseType(typeof(ApiResponse), 401)]
    [ProducesResponseType(typeof(ApiResponse), 403)]
    [ProducesResponseType(typeof(ApiResponse), 500)]
    public async Task<IActionResult> GetSyncFailures()
    {
        var sw = Stopwatch.StartNew();
        _logger.LogInformation("Dashboard request started: GetSyncFailures");
        // Nothing is bound from the query string here; a new GetDashboardSyncFailuresRequest with
        // its default property values is sent, so a caller cannot change what the request carries.
        var outcome = await ExecuteTypedRequestAsync<GetDashboardSyncFailuresRequest, List<DashboardSyncFailureDto>>(new GetDashboardSyncFailuresRequest(), "Sync failures retrieved.");
        _logger.LogInformation("Dashboard request completed: GetSyncFailures in {ElapsedMs}ms", sw.ElapsedMilliseconds);
        return outcome;
    }
}

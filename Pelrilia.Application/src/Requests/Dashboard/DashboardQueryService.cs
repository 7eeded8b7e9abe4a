/*
 * Builds the read-only figures for an admin dashboard: user and login KPIs, sync success rates,
 * per-day sync activity, recent sync failures, and a per-operator view of integration health. Each
 * public method queries the injected read repositories through specification objects, many of them
 * given a row cap, and then aggregates the returned rows in memory with LINQ.
 * GetIntegrationsOverviewAsync loads the tenant's active integrations and its recent sync logs
 * once, then passes those same lists to the private helpers. Those helpers judge each integration
 * from its 20 newest logs through GetSyncHealthFromLogs. The service keeps no mutable state
 * between calls, and each public method logs its start and its elapsed milliseconds.
 */
using System.Diagnostics;
using Ardalis.Specification;
using Pelrilia.Application.Common.Interfaces;
using Pelrilia.Application.Common.Persistence;
using Pelrilia.Application.Dto;
using Pelrilia.Application.Identity.Users;
using Microsoft.Extensions.Logging;
using Pelrilia.Core.Domain.Schema;
using Pelrilia.Domain.Schema;

namespace Pelrilia.Application.Requests.Dashboard;
public class DashboardQueryService : IDashboardQueryService, IScopedService
{
    /// <summary>
    /// Row limits handed to the specifications below. Every count, peak and average derived from a
    /// listed result covers only the rows that actually come back.
    /// </summary>
    private const int LoginTake30d = 3000;
    private const int LoginTakeRecent = 2000;
    /// <summary>
    /// Limit for the single 7-day log list that all overview helpers share. Every integration's
    /// health is judged from inside that one list.
    /// </summary>
    private const int RecentSyncsTake = 2000;
    private const int SyncActivityTake = 5000;
    private readonly IUserService _userService;
    private readonly IReadRepository<Domain.Schema.LoginHistory> _loginHistoryRepository;
    private readonly IReadRepository<DocumentIntegration> _integrationRepository;
    private readonly IReadRepository<DocumentSyncLog> _syncLogRepository;
    private readonly IReadRepository<Operator> _operatorRepository;
    private readonly IReadRepository<SyncedDocument> _documentRepository;
    private readonly ILogger<DashboardQueryService> _logger;

    public DashboardQueryService(
        IUserService userService,
        IReadRepository<Domain.Schema.LoginHistory> loginHistoryRepository,
        IReadRepository<DocumentIntegration> integrationRepository,
        IReadRepository<DocumentSyncLog> syncLogRepository,
        IReadRepository<Operator> operatorRepository,
        IReadRepository<SyncedDocument> documentRepository,
        ILogger<DashboardQueryService> logger)
    {
        _userService = userService;
        _loginHistoryRepository = loginHistoryRepository;
        _integrationRepository = integrationRepository;
        _syncLogRepository = syncLogRepository;
        _operatorRepository = operatorRepository;
        _documentRepository = documentRepository;
        _logger = logger;
    }

    /// <summary>
    /// Runs its queries one after another, each awaited before the next. The three user totals come
    /// from the user service without the tenant argument, while every login and sync query carries
    /// it.
    /// </summary>
    public async Task<DashboardKpisDto> GetKpisAsync(string tenant, DateTime now, CancellationToken cancellationToken = default)
    {
        var sw = Stopwatch.StartNew();
        _logger.LogInformation("Dashboard GetKpisAsync started for tenant {TenantId}", tenant);
        // Total users, admins and operator types
        var totalUsers = await _userService.GetCountAsync(cancellationToken);
        var adminUsers = await _userService.GetCountByRoleAsync("Admin", cancellationToken);
        var operatorUsers = await _userService.GetCountByRoleAsync("Operator", cancellationToken);

        // Active users (30d) — bounded fetch
        var thirtyDaysAgo = now.AddDays(-30);
        var recentLogins30d = await _loginHistoryRepository.ListAsync(
            new GetActiveUsers30dSpecification(tenant, thirtyDaysAgo, LoginTake30d),
            cancellationToken);
        // A user who logged in several times within the window counts once.
        var activeUsers30d = recentLogins30d.Select(l => l.UserId).Distinct().Count();

        var sixtyDaysAgo = now.AddDays(-60);
        var previousPeriodLogins = await _loginHistoryRepository.ListAsync(
            new GetActiveUsersInRangeSpecification(tenant, sixtyDaysAgo, thirtyDaysAgo, LoginTake30d),
            cancellationToken);
        var previousActiveUsers = previousPeriodLogins.Select(l => l.UserId).Distinct().Count();

        // Trend % = (Active30d - Prev30d) / Prev30d * 100
        var totalUsersTrendPct = previousActiveUsers > 0 ? (activeUsers30d - previousActiveUsers) / (double)previousActiveUsers * 100 : 0;

        // Active now / peak / daily average — recent logins (bounded)
        var fifteenMinutesAgo = now.AddMinutes(-15);
        var recentLoginsNow = await _loginHistoryRepository.ListAsync(
            new GetRecentLoginsSpecification(tenant, fifteenMinutesAgo, LoginTakeRecent),
            cancellationToken);
        // Counts distinct users among the logins returned for the last 15 minutes, so repeated
        // logins by one user add nothing.
        var activeNow = recentLoginsNow.Select(l => l.UserId).Distinct().Count();

        var today = now.Date;
        // Peak and average below both bucket these logins by clock hour, with the key truncated to
        // the hour. Logins at 09:05 and 09:55 share a bucket, while 09:55 and 10:05 do not. The
        // peak is the largest distinct-user count in any one bucket, or 0 when there are no logins
        // today.
        var todayLogins = await _loginHistoryRepository.ListAsync(
            new GetTodayLoginsSpecification(tenant, today, LoginTakeRecent),
            cancellationToken);

        // Peak today: Max distinct users in any 1-hour window
        var peakToday = todayLogins
            .GroupBy(l => l.LoginAt.Date.AddHours(l.LoginAt.Hour))
            .Select(g => g.Select(l => l.UserId).Distinct().Count())
            .DefaultIfEmpty(0)
            .Max();

        // Daily average
        var dailyActivity = todayLogins
            .GroupBy(l => l.LoginAt.Date.AddHours(l.LoginAt.Hour))
            .Select(g => new { Hour = g.Key, UniqueUsers = g.Select(l => l.UserId).Distinct().Count() })
            .ToList();

        // Averages only over hours that had at least one login, because empty hours form no group.
        // Example: three active hours with 4, 6 and 8 users give 6.0. No logins today gives 0.
        var dailyAverage = dailyActivity.Any() ? dailyActivity.Average(h => h.UniqueUsers) : 0;

        // Thresholds are inclusive: 50 or more is "healthy", 20 to 49 is "attention", and below 20
        // is "low". For example, 35 users gives "attention".
        string activeNowHealth = activeNow >= 50 ? "healthy" : activeNow >= 20 ? "attention" : "low";

        // Sync 24h success rate — DB-side count
        var last24Hours = now.AddHours(-24);
        // Two database-side counts over the same 24-hour range. No log rows are loaded into memory
        // here.
        var syncSuccessCount = await _syncLogRepository
            .CountAsync(new GetSyncLogsSuccessInRangeSpecification(tenant, last24Hours, now), cancellationToken)
            .ConfigureAwait(false);
        var syncTotalCount = await _syncLogRepository
            .CountAsync(new GetSyncLogsCountInRangeSpecification(tenant, last24Hours, now), cancellationToken)
            .ConfigureAwait(false);

        // Example: 45 successes out of 50 logs gives 90.0. When there are no logs in the last 24
        // hours the rate is 100, so an idle tenant reads as fully successful.
        var syncSuccessRate24h = syncTotalCount > 0 ? (syncSuccessCount / (double)syncTotalCount) * 100 : 100;

        // Sync attempts today — DB-side count
        var startOfDay = now.Date;
        // Counts from midnight of now's date up to now. Just after midnight this is near zero,
        // while the 24-hour rate above still covers the previous day.
        var attemptsToday = await _syncLogRepository
            .CountAsync(new GetSyncLogsCountInRangeSpecification(tenant, startOfDay, now), cancellationToken);

        _logger.LogInformation(
            "Dashboard GetKpisAsync completed for tenant {TenantId} in {ElapsedMs}ms",
            tenant,
            sw.ElapsedMilliseconds);

        // Math.Round with one digit uses the default to-even rule for midpoints, so an exact 12.25
        // becomes 12.2.
        return new DashboardKpisDto
        {
            TotalUsers = totalUsers,
            AdminUsers = adminUsers,
            OperatorUsers = operatorUsers,
            ActiveUsers30d = activeUsers30d,
            TotalUsersTrendPct = Math.Round(totalUsersTrendPct, 1),
            ActiveNow = activeNow,
            PeakToday = peakToday,
            DailyAverage = Math.Round(dailyAverage, 1),
            ActiveNowHealth = activeNowHealth,
            SyncSuccessRate24h = Math.Round(syncSuccessRate24h, 1),
            SyncAttemptsToday = attemptsToday
        };
    }

    /// <summary>
    /// Loads the integrations and the 7-day logs once and shares them with every helper, so all
    /// four parts of the result describe the same snapshot.
    /// </summary>
    public async Task<DashboardIntegrationsOverviewDto> GetIntegrationsOverviewAsync(string tenant, DateTime now, CancellationToken cancellationToken = default)
    {
        var sw = Stopwatch.StartNew();
        _logger.LogInformation("Dashboard GetIntegrationsOverviewAsync started for tenant {TenantId}", tenant);

        var last7Days = now.AddDays(-7);

        // All active integrations of the tenant
        var integrations = await _integrationRepository.ListAsync(
            new GetAllActiveIntegrationsSpecification(tenant),
            cancellationToken)
            .ConfigureAwait(false);

        // Bounded recent logs within 7 days (e.g. max 2000)
        var recentSyncs = await _syncLogRepository.ListAsync(
            new GetRecentSyncLogsForDashboardSpecification(tenant, last7Days, RecentSyncsTake),
            cancellationToken)
            .ConfigureAwait(false);

        var issuesSummary = GetIntegrationIssuesSummary(integrations, recentSyncs);
        // The banner is built from the issues summary, so the summary must be computed first.
        var banner = GetBanner(issuesSummary);
        // Both helpers issue one document-count query per integration, so these counts run twice
        // for every overview request.
        var integrationHealth = await GetIntegrationHealthTopAsync(tenant, integrations, recentSyncs, cancellationToken).ConfigureAwait(false);
        var operatorSummary = await GetOperatorSummaryTopAsync(tenant, integrations, recentSyncs, cancellationToken).ConfigureAwait(false);

        _logger.LogInformation(
            "Dashboard GetIntegrationsOverviewAsync completed for tenant {TenantId} in {ElapsedMs}ms",
            tenant,
            sw.ElapsedMilliseconds);

        return new DashboardIntegrationsOverviewDto
        {
            IntegrationIssuesSummary = issuesSummary,
            Banner = banner,
            IntegrationHealthTop = integrationHealth,
            OperatorSummaryTop = operatorSummary
        };
    }

    /// <summary>
    /// Groups logs by the calendar day of StartedAt and counts statuses that equal exactly
    /// "Success" or "Failed" (case-sensitive). Any other status falls into neither column. Days
    /// with no logs produce no entry.
    /// </summary>
    public async Task<List<DashboardSyncActivityDto>> GetSyncActivityAsync(
        string tenant,
        int rangeDays,
        DateTime now,
        CancellationToken cancellationToken = default)
    {
        var sw = Stopwatch.StartNew();
        _logger.LogInformation(
            "Dashboard GetSyncActivityAsync started for tenant {TenantId} rangeDays={RangeDays}",
            tenant,
            rangeDays);

        // The window is never shorter than 30 days. A rangeDays of 7 looks back 30 days, 90 looks
        // back 90 days, and zero or a negative value looks back 30 days.
        var startDate = now.AddDays(-Math.Max(rangeDays, 30));

        // Bounded: only logs within range, capped to 5000
        var syncLogs = await _syncLogRepository.ListAsync(
            new GetSyncLogsInRangeForDashboardSpecification(tenant, startDate, now, SyncActivityTake),
            cancellationToken)
            .ConfigureAwait(false);

        // The "yyyy-MM-dd" keys are fixed width, so sorting the strings in descending order puts
        // the newest day first.
        var activity = syncLogs
            .GroupBy(s => s.StartedAt.Date)
            .Select(g => new DashboardSyncActivityDto
            {
                Date = g.Key.ToString("yyyy-MM-dd"),
                Success = g.Count(s => s.Status == "Success"),
                Failed = g.Count(s => s.Status == "Failed")
            })
            .OrderByDescending(d => d.Date)
            .ToList();

        _logger.LogInformation(
            "Dashboard GetSyncActivityAsync completed for tenant {TenantId} in {ElapsedMs}ms",
            tenant,
            sw.ElapsedMilliseconds);

        return activity;
    }

    /// <summary>
    /// Reads the clock itself with DateTime.UtcNow instead of taking a caller-supplied now. The
    /// window is the past 24 hours, and up to 100 failed logs are fetched.
    /// </summary>
    public async Task<List<DashboardSyncFailureDto>> GetSyncFailuresAsync(string tenant, CancellationToken cancellationToken = default)
    {
        var sw = Stopwatch.StartNew();
        _logger.LogInformation("Dashboard GetSyncFailuresAsync started for tenant {TenantId}", tenant);

        // DB-side filter Failed + range, take 100
        var now = DateTime.UtcNow;
        var todayStart = now.AddHours(-24);

        var failedSyncs = await _syncLogRepository.ListAsync(
            new GetFailedSyncLogsInRangeForDashboardSpecification(tenant, todayStart, now, 100),
            cancellationToken);

        // Batch load integrations and operators to avoid N+1
        var integrationIds = failedSyncs.Select(s => s.IntegrationId).Distinct().ToList();
        var integrations = await _integrationRepository.ListAsync(
            new GetIntegrationsByIdsSpecification(tenant, integrationIds), cancellationToken);
        // ToDictionary throws ArgumentException if two returned integrations share an Id.
        var integrationDict = integrations.ToDictionary(i => i.Id, i => i);

        // Operators are looked up only for integrations that were actually found, not for every
        // IntegrationId seen in the logs.
        var operatorIds = integrations.Select(i => i.OperatorId).Distinct().ToList();
        var operators = await _operatorRepository.ListAsync(
            new GetOperatorsByIdsSpecification(tenant, operatorIds), cancellationToken);
        var operatorDict = operators.ToDictionary(o => o.Id, o => o);

        var failures = new List<DashboardSyncFailureDto>();
        // The cut to 20 happens before the lookup check below. If some logs are dropped there,
        // fewer than 20 entries are returned even when more failures exist.
        foreach (var sync in failedSyncs.OrderByDescending(s => s.StartedAt).Take(20))
        {
            // A failure whose integration or operator is missing from the loaded lookups is
            // skipped and produces no entry.
            if (integrationDict.TryGetValue(sync.IntegrationId, out var integration) &&
                operatorDict.TryGetValue(integration.OperatorId, out var op))
            {
                // A null or empty integration username is shown as "system".
                var userName = string.IsNullOrEmpty(integration.Username) ? "system" : integration.Username;
                // Each failed log becomes its own entry with Attempts fixed at 1. Entries for the
                // same integration are not merged.
                failures.Add(new DashboardSyncFailureDto
                {
                    Id = sync.Id.ToString(),
                    User = userName,
                    Operator = op.Name,
                    Reason = sync.ErrorMessage ?? "Unknown error",
                    Timestamp = sync.StartedAt,
                    Attempts = 1,
                    Route = "/app/publications/sync-history"
                });
            }
        }

        _logger.LogInformation(
            "Dashboard GetSyncFailuresAsync completed for tenant {TenantId} in {ElapsedMs}ms",
            tenant,
            sw.ElapsedMilliseconds);

        return failures;
    }

    /// <summary>
    /// Returns a success percentage and a label for one integration's log slice. Callers discard
    /// the percentage and use only the label.
    /// </summary>
    private static (double syncHealthPct, string syncHealth) GetSyncHealthFromLogs(List<DocumentSyncLog> integrationSyncs)
    {
        // Logs with status "Started" (any case) are left out of both the numerator and the
        // denominator.
        var nonStartedSyncs = integrationSyncs.Where(s => !string.Equals(s.Status, "Started", StringComparison.OrdinalIgnoreCase)).ToList();
        
        // An empty slice, or one made only of "Started" logs, reports (100, "Connected").
        if (nonStartedSyncs.Count == 0)
        {
            // If a source has no completed logs, it's just accepted (no error)
            return (100, "Connected");
        }

        // A "Cancelled" log counts as a success only when its error message contains "abandoned"
        // in any case. Any other cancel, and every status besides "Success", counts as
        // unsuccessful.
        var successCount = nonStartedSyncs.Count(s => 
            string.Equals(s.Status, "Success", StringComparison.OrdinalIgnoreCase) ||
            (string.Equals(s.Status, "Cancelled", StringComparison.OrdinalIgnoreCase) &&
             !string.IsNullOrEmpty(s.ErrorMessage) &&
             s.ErrorMessage.Contains("abandoned", StringComparison.OrdinalIgnoreCase))
        );

        double syncHealthPct = (successCount / (double)nonStartedSyncs.Count) * 100;

        string syncHealth;
        // Cut-offs are inclusive: 95 or more is "Connected", 80 up to 95 is "Degraded", and below
        // 80 is "Error". Example: 20 logs with 2 Started leaves 18, and 16 successes out of 18
        // gives 88.9, so the label is "Degraded".
        if (syncHealthPct >= 95)
        {
            syncHealth = "Connected";
        }
        else if (syncHealthPct >= 80)
        {
            syncHealth = "Degraded";
        }
        else
        {
            syncHealth = "Error";
        }

        return (syncHealthPct, syncHealth);
    }

    // ────────────────────────────────────────────────
    //  Merged integrations overview sub-methods
    // ────────────────────────────────────────────────

    private static DashboardIntegrationIssuesSummaryDto GetIntegrationIssuesSummary(
        List<DocumentIntegration> integrations,
        List<DocumentSyncLog> recentSyncs)
    {
        // The sets make an operator count once however many of its integrations are bad, while
        // failedSources counts integrations. Example: one operator with two "Error" integrations
        // gives OperatorsWithErrors 1, OperatorsWithIssues 1 and FailedSources 2.
        var operatorsWithErrors = new HashSet<Guid>();
        var operatorsWithIssues = new HashSet<Guid>();
        int failedSources = 0;

        foreach (var integration in integrations)
        {
            // Only the 20 newest logs of this integration from the shared 7-day list are judged.
            var integrationSyncs = recentSyncs
                .Where(s => s.IntegrationId == integration.Id)
                .OrderByDescending(s => s.StartedAt)
                .Take(20)
                .ToList();

            // Here an integration with no logs in the list counts as an issue and a failed source,
            // but not as an error. GetSyncHealthFromLogs would call an empty slice "Connected".
            if (integrationSyncs.Count == 0)
            {
                operatorsWithIssues.Add(integration.OperatorId);
                failedSources++;
            }
            else
            {
                var (_, syncHealth) = GetSyncHealthFromLogs(integrationSyncs);
                
                // Map "Error" to Failed, "Degraded" to Degraded, "Connected" to Operational
                if (syncHealth == "Error")
                {
                    operatorsWithErrors.Add(integration.OperatorId);
                    operatorsWithIssues.Add(integration.OperatorId);
                    failedSources++;
                }
                else if (syncHealth == "Degraded")
                {
                    operatorsWithIssues.Add(integration.OperatorId);
                    failedSources++;
                }
            }
        }

        return new DashboardIntegrationIssuesSummaryDto
        {
            OperatorsWithErrors = operatorsWithErrors.Count,
            OperatorsWithIssues = operatorsWithIssues.Count,
            FailedSources = failedSources
        };
    }

    /// <summary>
    /// Builds one health entry per operator from its integrations, then returns the five worst
    /// entries.
    /// </summary>
    private async Task<List<DashboardIntegrationHealthDto>> GetIntegrationHealthTopAsync(
        string tenant,
        List<DocumentIntegration> integrations,
        List<DocumentSyncLog> recentSyncs,
        CancellationToken cancellationToken)
    {
        var operatorIds = integrations.Select(i => i.OperatorId).Distinct().ToList();
        // With no integrations there are no operators to show, so the method returns early without
        // querying.
        if (operatorIds.Count == 0)
        {
            return new List<DashboardIntegrationHealthDto>();
        }

        var operators = await _operatorRepository.ListAsync(new GetOperatorsByIdsSpecification(tenant, operatorIds), cancellationToken);
        var operatorDict = operators.ToDictionary(o => o.Id, o => o);

        var docCounts = new Dictionary<Guid, int>();
        foreach (var integration in integrations)
        {
            // One awaited count query per integration, run one after another.
            var count = await _documentRepository.CountAsync(new CountDocumentsByIntegrationSpecification(integration.Id, tenant), cancellationToken).ConfigureAwait(false);
            docCounts[integration.Id] = count;
        }

        var healthDict = new Dictionary<Guid, DashboardIntegrationHealthDto>();

        foreach (var integration in integrations)
        {
            // An integration whose operator was not returned by the operator query is left out
            // entirely.
            if (operatorDict.TryGetValue(integration.OperatorId, out var op))
            {
                if (!healthDict.TryGetValue(integration.OperatorId, out var health))
                {
                    // The first integration seen for an operator creates that operator's entry.
                    // Later integrations of the same operator add sources to it.
                    health = new DashboardIntegrationHealthDto
                    {
                        Id = $"op-{op.Code.ToLower()}",
                        Name = op.Name,
                        Route = $"/app/operators/{integration.OperatorId}",
                        Status = "Not Configured",
                        LastSyncAt = null,
                        IssuesCount = 0,
                        Sources = new List<DashboardIntegrationSourceDto>()
                    };
                    healthDict[integration.OperatorId] = health;
                }

                var integrationSyncs = recentSyncs
                    .Where(s => s.IntegrationId == integration.Id)
                    .OrderByDescending(s => s.StartedAt)
                    .Take(20)
                    .ToList();

                // An integration with no logs in the shared list gets a "Connected" source here.
                var (_, syncHealth) = GetSyncHealthFromLogs(integrationSyncs);

                // Counts "Failed" and "Partial" logs among the 20 newest. The sum of these counts
                // across sources becomes the operator's IssuesCount.
                int sourceIssues = integrationSyncs.Count(s => 
                    string.Equals(s.Status, "Failed", StringComparison.OrdinalIgnoreCase) || 
                    string.Equals(s.Status, "Partial", StringComparison.OrdinalIgnoreCase));

                // ErrorMessage comes from the newest "Failed" log, because the slice is sorted
                // newest first. It is null when there is no failed log.
                var sourceDto = new DashboardIntegrationSourceDto
                {
                    Id = integration.Id.ToString(),
                    Type = GetProviderDisplayName(integration.Provider),
                    Abbrev = GetProviderAbbrev(integration.Provider),
                    Status = syncHealth,
                    Detail = GetIntegrationDetail(integration),
                    LastSyncAt = integration.LastSyncAt,
                    Documents = docCounts.GetValueOrDefault(integration.Id, 0),
                    ErrorMessage = integrationSyncs.FirstOrDefault(s => string.Equals(s.Status, "Failed", StringComparison.OrdinalIgnoreCase))?.ErrorMessage,
                    Route = $"/app/operators/{integration.OperatorId}"
                };

                // The operator status is recomputed after each source is added, and the worst one
                // wins in this order: "Error", then "Degraded", then "Connected", then "Not
                // Configured".
                health.Sources.Add(sourceDto);
                health.IssuesCount += sourceIssues;
                // Keeps the latest non-null LastSyncAt across sources. Example: sources with null,
                // Mar 3 and Mar 1 leave Mar 3. A null value never replaces a date once one is set.
                if (health.LastSyncAt == null || (integration.LastSyncAt != null && integration.LastSyncAt > health.LastSyncAt))
                {
                    health.LastSyncAt = integration.LastSyncAt;
                }

                // Compute operator overall status
                health.Status = health.Sources.Any(s => s.Status == "Error") ? "Error" :
                                health.Sources.Any(s => s.Status == "Degraded") ? "Degraded" :
                                health.Sources.Any(s => s.Status == "Connected") ? "Connected" : "Not Configured";
            }
        }

        // Ranks Error as 3, Degraded as 2, Connected as 1 and anything else as 0. Ties are broken
        // by the higher IssuesCount, and only the top five are returned.
        return healthDict.Values
            .OrderByDescending(h => h.Status == "Error" ? 3 : (h.Status == "Degraded" ? 2 : (h.Status == "Connected" ? 1 : 0)))
            .ThenByDescending(h => h.IssuesCount)
            .Take(5)
            .ToList();
    }

    /// <summary>
    /// Starts from its own query of active operators, so operators with no integrations still
    /// appear. It makes one user-service call per operator and one document count per integration.
    /// </summary>
    private async Task<List<DashboardOperatorSummaryDto>> GetOperatorSummaryTopAsync(
        string tenant,
        List<DocumentIntegration> integrations,
        List<DocumentSyncLog> recentSyncs,
        CancellationToken cancellationToken)
    {
        var operators = await _operatorRepository.ListAsync(new GetAllActiveOperatorsSpecification(tenant), cancellationToken).ConfigureAwait(false);

        var integrationsByOperator = integrations.GroupBy(i => i.OperatorId)
            .ToDictionary(g => g.Key, g => g.ToList());

        var userCountByOperator = new Dictionary<Guid, int>();
        foreach (var op in operators)
        {
            // Only the number of users returned is used. The operator id is passed as its string
            // form.
            var users = await _userService.GetUsersWithOperatorAsync(op.Id.ToString(), cancellationToken).ConfigureAwait(false);
            userCountByOperator[op.Id] = users.Count;
        }

        var integrationIds = integrations.Select(i => i.Id).Distinct().ToList();
        var docCountByIntegration = new Dictionary<Guid, int>();
        foreach (var id in integrationIds)
        {
            var count = await _documentRepository.CountAsync(new CountDocumentsByIntegrationSpecification(id, tenant), cancellationToken).ConfigureAwait(false);
            docCountByIntegration[id] = count;
        }

        var summaryList = new List<DashboardOperatorSummaryDto>();

        foreach (var op in operators)
        {
            var usersCount = userCountByOperator.GetValueOrDefault(op.Id, 0);
            // An operator with no integrations in the shared list gets an empty list.
            var operatorIntegrations = integrationsByOperator.GetValueOrDefault(op.Id, new List<DocumentIntegration>());
            
            int totalDocs = operatorIntegrations.Sum(i => docCountByIntegration.GetValueOrDefault(i.Id, 0));

            // Holds distinct abbreviations only, so two SharePoint integrations give a single
            // "SP".
            var sources = operatorIntegrations
                .Select(i => GetProviderAbbrev(i.Provider))
                .Distinct()
                .ToList();

            string overallHealth;
            double syncSuccessRate;

            // An operator without integrations is "Not Configured" with a sync rate of 0.
            if (operatorIntegrations.Count == 0)
            {
                overallHealth = "Not Configured";
                syncSuccessRate = 0;
            }
            else
            {
                var healthStatuses = new List<string>();
                foreach (var integration in operatorIntegrations)
                {
                    var integrationSyncs = recentSyncs
                        .Where(s => s.IntegrationId == integration.Id)
                        .OrderByDescending(s => s.StartedAt)
                        .Take(20)
                        .ToList();

                    var (_, syncHealth) = GetSyncHealthFromLogs(integrationSyncs);
                    healthStatuses.Add(syncHealth);
                }

                // The worst status across the operator's integrations wins, in the same order used
                // for the health entries.
                overallHealth = healthStatuses.Contains("Error") ? "Error" :
                                healthStatuses.Contains("Degraded") ? "Degraded" :
                                healthStatuses.Contains("Connected") ? "Connected" : "Not Configured";

                // The rate uses every log of the operator in the shared list, not the
                // 20-per-integration slices, and only "Success" (any case) counts as a success.
                // Example: 30 logs with 27 successes gives 90.0, and no logs gives 0.
                var operatorSyncsInRange = recentSyncs.Where(s => operatorIntegrations.Any(i => i.Id == s.IntegrationId)).ToList();
                var successCount = operatorSyncsInRange.Count(s => string.Equals(s.Status, "Success", StringComparison.OrdinalIgnoreCase));
                syncSuccessRate = operatorSyncsInRange.Count > 0 ? (successCount / (double)operatorSyncsInRange.Count) * 100 : 0;
            }

            summaryList.Add(new DashboardOperatorSummaryDto
            {
                Id = $"op-{op.Code.ToLower()}",
                Name = op.Name,
                Users = usersCount,
                Documents = totalDocs,
                SyncRate = Math.Round(syncSuccessRate, 1),
                Sources = sources,
                Health = overallHealth,
                Route = $"/app/operators/{op.Id}"
            });
        }

        // Sorted by user count, and only the top five are returned. OrderByDescending is stable,
        // so operators with equal counts keep the order of the operator query.
        return summaryList.OrderByDescending(s => s.Users).Take(5).ToList();
    }

    /// <summary>
    /// Returns null when no operator has issues. Otherwise the severity is "critical" if any
    /// operator has errors, and "warning" if all issues are only degraded or missing logs.
    /// </summary>
    private static DashboardBannerDto? GetBanner(DashboardIntegrationIssuesSummaryDto issuesSummary)
    {
        if (issuesSummary.OperatorsWithIssues == 0)
        {
            return null;
        }

        var severity = issuesSummary.OperatorsWithErrors > 0 ? "critical" : "warning";
        var title = issuesSummary.OperatorsWithErrors > 0
            ? "Critical integration errors detected"
            : "Degraded integrations detected";
        // The message switches between singular and plural wording; for example, 3 operators gives
        // "3 operators have integration issues."
        var message = issuesSummary.OperatorsWithIssues == 1
            ? "1 operator has integration issues."
            : $"{issuesSummary.OperatorsWithIssues} operators have integration issues.";

        return new DashboardBannerDto
        {
            Severity = severity,
            Title = title,
            Message = message,
            Dismissible = true
        };
    }

    /// <summary>
    /// The match ignores case, and three spellings map to Google Drive. Unknown providers are
    /// returned unchanged, and a null provider throws a NullReferenceException.
    /// </summary>
    private static string GetProviderDisplayName(string provider) => provider.ToLowerInvariant() switch
    {
        "clickhelp" => "ClickHelp",
        "sharepoint" => "SharePoint",
        "googledrive" or "google-drive" or "google_drive" => "Google Drive",
        _ => provider
    };

    /// <summary>
    /// Unknown providers use their first two characters in upper case: "ftp" becomes "FT", a
    /// one-character name stays one character, and an empty string gives "".
    /// </summary>
    private static string GetProviderAbbrev(string provider) => provider.ToLowerInvariant() switch
    {
        "clickhelp" => "CH",
        "sharepoint" => "SP",
        "googledrive" or "google-drive" or "google_drive" => "GD",
        _ => provider.Substring(0, Math.Min(2, provider.Length)).ToUpper()
    };

    /// <summary>
    /// Picks the first available detail: BaseFolder, then BaseUrl, then the integration name. A
    /// 45-character URL is cut to its first 30 characters plus "...", giving 33 characters.
    /// </summary>
    private static string GetIntegrationDetail(DocumentIntegration integration)
    {
        if (!string.IsNullOrEmpty(integration.BaseFolder))
        {
            return "Folder: " + integration.BaseFolder;
        }

        if (!string.IsNullOrEmpty(integration.BaseUrl))
        {
            if (integration.BaseUrl.Length <= 30)
            {
                return integration.BaseUrl;
            }

            var prefix = integration.BaseUrl.Substring(0, 30);
            return prefix + "...";
        }

        return integration.Name;
    }
}

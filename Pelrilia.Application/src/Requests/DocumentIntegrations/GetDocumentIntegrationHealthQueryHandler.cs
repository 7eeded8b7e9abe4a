/*
 * Builds a health summary of document integrations for the caller's tenant, optionally narrowed to
 * one operator. It first settles the operator filter from the caller's role. It then runs count
 * queries on integrations and loads the sync logs with a cutoff seven days back, only once. Every
 * rate, the average duration, the overall status and the last sync time come from that one
 * in-memory list. A synced-document count with a 24-hour cutoff and a per-integration health tally
 * over the active integrations complete the DTO.
 */
using Pelrilia.Application.Common.Interfaces;
using Pelrilia.Application.Common.Persistence;
using Pelrilia.Application.Identity.Users;
using Pelrilia.Core.Domain.Schema;
using Pelrilia.Application.Requests;

namespace Pelrilia.Application.Requests.DocumentIntegrations;

// Handler for getting integration health
public class GetDocumentIntegrationHealthQueryHandler
    : IRequestHandler<GetDocumentIntegrationHealthQuery, DocumentIntegrationHealthDto>
{
    private readonly IReadRepository<DocumentIntegration> _integrationRepository;
    private readonly IReadRepository<DocumentSyncLog> _syncLogRepository;
    private readonly IReadRepository<SyncedDocument> _documentRepository;
    private readonly ICurrentUser _currentUser;
    private readonly IUserService _userService;

    public GetDocumentIntegrationHealthQueryHandler(
        IReadRepository<DocumentIntegration> integrationRepository,
        IReadRepository<DocumentSyncLog> syncLogRepository,
        IReadRepository<SyncedDocument> documentRepository,
        ICurrentUser currentUser,
        IUserService userService)
    {
        _integrationRepository = integrationRepository;
        _syncLogRepository = syncLogRepository;
        _documentRepository = documentRepository;
        _currentUser = currentUser;
        _userService = userService;
    }

    public async Task<DocumentIntegrationHealthDto> Handle(
        GetDocumentIntegrationHealthQuery request,
        CancellationToken cancellationToken)
    {
        var tenant = _currentUser.GetTenant();
        var operatorId = request.OperatorId;
        // Non-admins may pass only their own operator id or none, and either way the filter
        // becomes their own. Admins keep whatever OperatorId was sent, including null.
        if (!_currentUser.IsInRole("Admin"))
        {
            var ownerOperatorId = await DocumentIntegrationOperatorAccess.ResolveCurrentUserOperatorIdAsync(
                _currentUser,
                _userService,
                cancellationToken);

            if (request.OperatorId.HasValue && request.OperatorId.Value != ownerOperatorId)
                throw new UnauthorizedException("You can only view document integration health for your own operator.");

            operatorId = ownerOperatorId;
        }

        // Get counts
        var totalIntegrations = await _integrationRepository.CountAsync(
            new CountDocumentIntegrationsSpecification(tenant, operatorId),
            cancellationToken);

        var activeIntegrations = await _integrationRepository.CountAsync(
            new CountActiveDocumentIntegrationsSpecification(tenant, operatorId),
            cancellationToken);

        var failedIntegrations = await _integrationRepository.CountAsync(
            new CountFailedDocumentIntegrationsSpecification(tenant, operatorId),
            cancellationToken);

        // Get recent sync logs
        var recentSyncs = await _syncLogRepository.ListAsync(
            new GetRecentSyncLogsSpecification(tenant, DateTime.UtcNow.AddDays(-7), operatorId),
            cancellationToken);

        // Status checks are exact, case-sensitive string matches; logs with any other status count
        // in neither total.
        var syncSuccessCount = recentSyncs.Count(sl => sl.Status == "Success");
        var syncFailedCount = recentSyncs.Count(sl => sl.Status == "Failed");

        // Calculate health metrics
        var last100Syncs = recentSyncs.OrderByDescending(s => s.StartedAt).Take(100).ToList();
        var errorRate = last100Syncs.Count > 0
            ? (last100Syncs.Count(s => s.Status == "Failed") / (double)last100Syncs.Count) * 100
            : 0;

        // Logs without CompletedAt are left out of the average. Two completed syncs of 2,000 and
        // 4,000 ms average 3,000 ms, which is reported as 3.0 seconds.
        var completedSyncs = last100Syncs.Where(s => s.CompletedAt != null).ToList();
        var avgSyncDuration = completedSyncs.Count > 0
            ? TimeSpan.FromMilliseconds(
                completedSyncs.Average(s => (s.CompletedAt!.Value - s.StartedAt).TotalMilliseconds))
            : TimeSpan.Zero;

        // With no logs the success rate defaults to 100, so an idle scope reports Healthy. The
        // error and success rates need not add up to 100 when other statuses are present.
        var successRate = last100Syncs.Count > 0
            ? (last100Syncs.Count(s => s.Status == "Success") / (double)last100Syncs.Count) * 100
            : 100;

        // The Healthy cutoff is strict and the Degraded one inclusive: 96% is Healthy, exactly 95%
        // is Degraded, and 79.9% is Critical.
        var healthStatus = successRate switch
        {
            > 95 => "Healthy",
            >= 80 => "Degraded",
            _ => "Critical"
        };

        // Get recent documents
        var recentDocumentsCutoff = DateTime.UtcNow.AddHours(-24);
        var recentDocuments = await _documentRepository.CountAsync(
            new CountSyncedDocumentsSpecification(tenant, recentDocumentsCutoff, operatorId),
            cancellationToken);

        // Get last sync time
        var lastSync = recentSyncs.OrderByDescending(sl => sl.CompletedAt).FirstOrDefault();

        // Categorize integrations by health
        var integrationsForHealth = await _integrationRepository.ListAsync(
            new GetAllActiveIntegrationsSpecification(tenant, operatorId),
            cancellationToken);

        var healthyCount = 0;
        var degradedCount = 0;
        var criticalCount = 0;

        foreach (var integration in integrationsForHealth)
        {
            // Each integration is judged on at most its 20 newest logs from the same loaded list,
            // with the same thresholds as the overall status.
            var logs = recentSyncs
                .Where(s => s.IntegrationId == integration.Id)
                .OrderByDescending(s => s.StartedAt)
                .Take(20)
                .ToList();

            // An integration with no log in the loaded list counts as degraded, not healthy.
            if (logs.Count == 0)
            {
                degradedCount++;
                continue;
            }

            var integrationSuccessRate = (logs.Count(s => s.Status == "Success") / (double)logs.Count) * 100;
            if (integrationSuccessRate > 95)
                healthyCount++;
            else if (integrationSuccessRate >= 80)
                degradedCount++;
            else
                criticalCount++;
        }

        return new DocumentIntegrationHealthDto
        {
            TotalIntegrations = totalIntegrations,
            ActiveIntegrations = activeIntegrations,
            FailedIntegrations = failedIntegrations,
            HealthyIntegrations = healthyCount,
            DegradedIntegrations = degradedCount,
            CriticalIntegrations = criticalCount,
            SyncSuccessCount = syncSuccessCount,
            SyncFailedCount = syncFailedCount,
            ErrorRate = errorRate,
            AverageSyncDuration = avgSyncDuration.TotalSeconds,
            OverallHealthStatus = healthStatus,
            DocumentsSyncedLast24Hours = recentDocuments,
            LastSyncTime = lastSync?.CompletedAt
        };
    }
}

using MediatR;
using Pelrilia.Application.Common.Interfaces;
using Pelrilia.Application.Dto;

namespace Pelrilia.Application.Requests.Dashboard;

/// <summary>
/// Request para obtener el dashboard completo con resúmenes por operador e integración
/// </summary>
public class GetDashboardRequest : IRequest<DashboardDto>
{
    /// <summary>
    /// Días de rango para agregaciones (default: 7). Solo se usa para ventanas de agrupación.
    /// </summary>
    public int? RangeDays { get; set; } = 7;

    /// <summary>
    /// Zona horaria para cálculo de "hoy" (ej: "Europe/Madrid"). Default: UTC.
    /// </summary>
    public string? Timezone { get; set; }

    /// <summary>
    /// Timestamp de referencia para cálculos. Default: DateTime.UtcNow.
    /// </summary>
    public DateTime? Now { get; set; }
}

/// <summary>
/// Handler para obtener el dashboard
/// </summary>
public class GetDashboardRequestHandler : IRequestHandler<GetDashboardRequest, DashboardDto>
{
    private readonly IDashboardQueryService _dashboardQueryService;
    private readonly ICurrentUser _currentUser;

    public GetDashboardRequestHandler(IDashboardQueryService dashboardQueryService, ICurrentUser currentUser)
    {
        _dashboardQueryService = dashboardQueryService;
        _currentUser = currentUser;
    }

    /// <summary>
    /// The sections run one after another, and they all share a single catch. One failing section
    /// discards every section, including those that already succeeded.
    /// </summary>
    public async Task<DashboardDto> Handle(GetDashboardRequest request, CancellationToken cancellationToken)
    {
        var tenant = _currentUser.GetTenant();
        var now = request.Now ?? DateTime.UtcNow;
        // A null RangeDays falls back to 7. Zero or negative values are not checked here.
        var rangeDays = request.RangeDays ?? 7;

        // Construir meta
        var meta = new DashboardMetaDto
        {
            GeneratedAt = now,
            RangeDays = rangeDays
        };

        // Ejecutar todas las queries con manejo de errores común
        var sectionErrors = new List<DashboardSectionErrorDto>();

        // The calls are awaited in sequence rather than in parallel, so the total latency is the
        // sum of the four queries.
        try
        {
            // 1. Obtener KPIs
            var kpis = await _dashboardQueryService.GetKpisAsync(tenant, now, cancellationToken).ConfigureAwait(false);

            // 2. Obtener overview de integraciones (incluye banner + operatorSummary)
            var integrationsOverview = await _dashboardQueryService.GetIntegrationsOverviewAsync(tenant, now, cancellationToken).ConfigureAwait(false);

            // 3. Obtener actividad de sync
            var syncActivity = await _dashboardQueryService.GetSyncActivityAsync(tenant, rangeDays, now, cancellationToken).ConfigureAwait(false);

            // 4. Obtener fallos recientes
            var syncFailures = await _dashboardQueryService.GetSyncFailuresAsync(tenant, cancellationToken).ConfigureAwait(false);

            // Banner, the issue summary, health and operator lists all come from one overview
            // call.
            return new DashboardDto
            {
                Meta = meta,
                Banner = integrationsOverview.Banner,
                Kpis = kpis,
                IntegrationIssuesSummary = integrationsOverview.IntegrationIssuesSummary,
                IntegrationHealthTop = integrationsOverview.IntegrationHealthTop,
                OperatorSummaryTop = integrationsOverview.OperatorSummaryTop,
                SyncActivity = syncActivity,
                SyncFailures24h = syncFailures
            };
        }
        catch (Exception)
        {
            // Si alguna sección falla, retornar error parcial
            sectionErrors.Add(new DashboardSectionErrorDto
            {
                Section = "general",
                Code = "UNKNOWN_ERROR"
            });

            // SectionErrors is set only on failure and holds a single "general" entry.
            meta.SectionErrors = sectionErrors;

            // Banner is left unset, so a consumer must handle it being null. The other collections
            // are empty rather than null.
            return new DashboardDto
            {
                Meta = meta,
                // Inicializar con valores por defecto vacíos
                Kpis = new DashboardKpisDto(),
                IntegrationIssuesSummary = new DashboardIntegrationIssuesSummaryDto(),
                IntegrationHealthTop = new List<DashboardIntegrationHealthDto>(),
                OperatorSummaryTop = new List<DashboardOperatorSummaryDto>(),
                SyncActivity = new List<DashboardSyncActivityDto>(),
                SyncFailures24h = new List<DashboardSyncFailureDto>()
            };
        }
    }
}

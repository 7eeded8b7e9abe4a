using MediatR;
using Pelrilia.Application.Common.Interfaces;
using Pelrilia.Application.Dto;

namespace Pelrilia.Application.Requests.Dashboard;

/// <summary>
/// Request para obtener actividad de sincronización según parámetros
/// </summary>
public class GetDashboardSyncActivityRequest : IRequest<List<DashboardSyncActivityDto>>
{
    /// <summary>
    /// Días de rango para estadísticas (default: 7)
    /// </summary>
    public int? RangeDays { get; set; } = 7;

    /// <summary>
    /// Timestamp de referencia para cálculos. Default: DateTime.UtcNow
    /// </summary>
    public DateTime? Now { get; set; }
}

/// <summary>
/// Handler para obtener actividad de sincronización
/// </summary>
public class GetDashboardSyncActivityRequestHandler : IRequestHandler<GetDashboardSyncActivityRequest, List<DashboardSyncActivityDto>>
{
    private readonly IDashboardQueryService _dashboardQueryService;
    private readonly ICurrentUser _currentUser;

    public GetDashboardSyncActivityRequestHandler(IDashboardQueryService dashboardQueryService, ICurrentUser currentUser)
    {
        _dashboardQueryService = dashboardQueryService;
        _currentUser = currentUser;
    }

    /// <summary>
    /// Both Now and RangeDays default here as in the full dashboard. The range value is passed on
    /// unchecked.
    /// </summary>
    public Task<List<DashboardSyncActivityDto>> Handle(GetDashboardSyncActivityRequest request, CancellationToken cancellationToken)
    {
        var tenant = _currentUser.GetTenant();
        var now = request.Now ?? DateTime.UtcNow;
        var rangeDays = request.RangeDays ?? 7;

        return _dashboardQueryService.GetSyncActivityAsync(tenant, rangeDays, now, cancellationToken);
    }
}

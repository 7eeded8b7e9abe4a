using MediatR;
using Pelrilia.Application.Common.Interfaces;
using Pelrilia.Application.Dto;

namespace Pelrilia.Application.Requests.Dashboard;

/// <summary>
/// Request para obtener las secciones principales del dashboard de integraciones con filtros por permisos
/// </summary>
public class GetDashboardIntegrationsOverviewRequest : IRequest<DashboardIntegrationsOverviewDto>
{
    /// <summary>
    /// Referencia de tiempo opcional para compatibilidad y trazabilidad. Si se proporciona se puede usar para calcular rangos relativos.
    /// </summary>
    public DateTime? Now { get; set; }
}

/// <summary>
/// Handler para obtener secciones principales del dashboard de integraciones con filtros por permisos
/// </summary>
public class GetDashboardIntegrationsOverviewRequestHandler : IRequestHandler<GetDashboardIntegrationsOverviewRequest, DashboardIntegrationsOverviewDto>
{
    private readonly IDashboardQueryService _dashboardQueryService;
    private readonly ICurrentUser _currentUser;

    public GetDashboardIntegrationsOverviewRequestHandler(IDashboardQueryService dashboardQueryService, ICurrentUser currentUser)
    {
        _dashboardQueryService = dashboardQueryService;
        _currentUser = currentUser;
    }

    /// <summary>
    /// The tenant always comes from the current user, never from the request, so a caller cannot
    /// ask for another tenant's data.
    /// </summary>
    public Task<DashboardIntegrationsOverviewDto> Handle(GetDashboardIntegrationsOverviewRequest request, CancellationToken cancellationToken)
    {
        var tenant = _currentUser.GetTenant();
        
        // Usar Now si se proporciona, sino UTC actual
        var now = request.Now ?? DateTime.UtcNow;

        // The service task is returned directly without awaiting. Any exception therefore reaches
        // MediatR unwrapped, with no partial-result fallback.
        return _dashboardQueryService.GetIntegrationsOverviewAsync(tenant, now, cancellationToken);
    }
}

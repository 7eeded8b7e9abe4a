using MediatR;
using Pelrilia.Application.Common.Interfaces;
using Pelrilia.Application.Dto;

namespace Pelrilia.Application.Requests.Dashboard;

/// <summary>
/// Request para obtener KPIs del dashboard con filtros por permisos
/// </summary>
public class GetDashboardKpisRequest : IRequest<DashboardKpisDto>
{
    /// <summary>
    /// Referencia de tiempo opcional para compatibilidad y trazabilidad. Si se proporciona se puede usar para calcular rangos relativos.
    /// </summary>
    public DateTime? Now { get; set; }
}

/// <summary>
/// Handler para obtener KPIs del dashboard con filtros por permisos
/// </summary>
public class GetDashboardKpisRequestHandler : IRequestHandler<GetDashboardKpisRequest, DashboardKpisDto>
{
    private readonly IDashboardQueryService _dashboardQueryService;
    private readonly ICurrentUser _currentUser;

    public GetDashboardKpisRequestHandler(IDashboardQueryService dashboardQueryService, ICurrentUser currentUser)
    {
        _dashboardQueryService = dashboardQueryService;
        _currentUser = currentUser;
    }

    /// <summary>
    /// Tenant comes from the current user. Now defaults to UTC when it is absent, and a supplied
    /// value is passed through unchanged.
    /// </summary>
    public Task<DashboardKpisDto> Handle(GetDashboardKpisRequest request, CancellationToken cancellationToken)
    {
        var tenant = _currentUser.GetTenant();
        // Usar request.Now si se proporciona, sino usar UTC actual
        var now = request.Now ?? DateTime.UtcNow;

        // Returned without await, so failures propagate to the caller, unlike in the full
        // dashboard handler.
        return _dashboardQueryService.GetKpisAsync(tenant, now, cancellationToken);
    }
}

/*
 * Defines an empty request and its MediatR handler for the dashboard's recent sync failures. The
 * handler reads the tenant from the current user and asks the dashboard query service for that
 * tenant's failures. Because the request has no members, the tenant is the only input.
 */
using MediatR;
using Pelrilia.Application.Dto;

namespace Pelrilia.Application.Requests.Dashboard;

/// <summary>
/// Request para obtener fallos de sincronización recientes
/// </summary>
public class GetDashboardSyncFailuresRequest : IRequest<List<DashboardSyncFailureDto>>
{
}

/// <summary>
/// Handler para obtener fallos de sincronización recientes
/// </summary>
public class GetDashboardSyncFailuresRequestHandler : IRequestHandler<GetDashboardSyncFailuresRequest, List<DashboardSyncFailureDto>>
{
    private readonly Pelrilia.Application.Common.Interfaces.IDashboardQueryService _dashboardQueryService;
    private readonly Pelrilia.Application.Common.Interfaces.ICurrentUser _currentUser;

    public GetDashboardSyncFailuresRequestHandler(
        Pelrilia.Application.Common.Interfaces.IDashboardQueryService dashboardQueryService,
        Pelrilia.Application.Common.Interfaces.ICurrentUser currentUser)
    {
        _dashboardQueryService = dashboardQueryService;
        _currentUser = currentUser;
    }

    /// <summary>
    /// The service task is returned without a try/catch, so errors reach the caller, whereas
    /// GetDashboardRequestHandler swaps failures for empty sections.
    /// </summary>
    public Task<List<DashboardSyncFailureDto>> Handle(GetDashboardSyncFailuresRequest request, CancellationToken cancellationToken)
    {
        // The tenant comes from the current user because the request carries none.
        var tenant = _currentUser.GetTenant();
        return _dashboardQueryService.GetSyncFailuresAsync(tenant, cancellationToken);
    }
}

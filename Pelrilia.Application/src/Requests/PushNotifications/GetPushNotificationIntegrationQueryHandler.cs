/*
 * Serves the two read paths for push notification integrations: a single integration by Id, and a
 * filtered, paged list. Both scope their queries to the caller's tenant and use
 * PushNotificationOperatorAccess to tie non-admins to their own operator. The single read checks
 * ownership after loading, while the list passes the operator into its specifications as a filter.
 * Entities are mapped to PushNotificationIntegrationDto with Mapster.
 */
using MediatR;
using Microsoft.Extensions.Localization;
using Pelrilia.Application.Common.Persistence;
using Mapster;
using Pelrilia.Application.Common.Interfaces;
using Pelrilia.Application.Common.Exceptions;
using Pelrilia.Application.Common.Models;
using Pelrilia.Application.Dto;
using Pelrilia.Application.Identity.Users;
using Pelrilia.Domain.Schema;

namespace Pelrilia.Application.Requests.PushNotifications;

public class GetPushNotificationIntegrationQueryHandler : IRequestHandler<GetPushNotificationIntegrationQuery, PushNotificationIntegrationDto>
{
    private readonly IReadRepository<PushNotificationIntegration> _repository;
    private readonly ICurrentUser _currentUser;
    private readonly IUserService _userService;

    public GetPushNotificationIntegrationQueryHandler(
        IReadRepository<PushNotificationIntegration> repository,
        ICurrentUser currentUser,
        IUserService userService)
    {
        _repository = repository;
        _currentUser = currentUser;
        _userService = userService;
    }

    public async Task<PushNotificationIntegrationDto> Handle(GetPushNotificationIntegrationQuery request, CancellationToken cancellationToken)
    {
        var tenant = _currentUser.GetTenant();
        // Loading is tenant-scoped. An Id from another tenant ends in NotFoundException, while an
        // Id from another operator in the same tenant is found and then rejected by the ownership
        // check with UnauthorizedException.
        var spec = new GetPushNotificationIntegrationByIdSpecification(request.Id, tenant);
        var integration = await _repository.FirstOrDefaultAsync(spec, cancellationToken);

        if (integration is null)
        {
            throw new NotFoundException("Push notification integration not found");
        }

        // Admins skip operator resolution entirely, so they can read any integration in their
        // tenant even without an operator of their own.
        if (!_currentUser.IsInRole("Admin"))
        {
            var resolvedOperatorId = await PushNotificationOperatorAccess.ResolveCurrentUserOperatorIdAsync(
                _currentUser,
                _userService,
                cancellationToken);
            PushNotificationOperatorAccess.EnsureNonAdminOwnsIntegration(_currentUser, resolvedOperatorId, integration);
        }

        var dto = integration.Adapt<PushNotificationIntegrationDto>();
        return dto;
    }
}

public class GetPushNotificationIntegrationsRequestHandler : IRequestHandler<GetPushNotificationIntegrationsRequest, PaginationResponse<PushNotificationIntegrationDto>>
{
    private readonly IReadRepository<PushNotificationIntegration> _repository;
    private readonly ICurrentUser _currentUser;
    private readonly IUserService _userService;

    public GetPushNotificationIntegrationsRequestHandler(
        IReadRepository<PushNotificationIntegration> repository,
        ICurrentUser currentUser,
        IUserService userService)
    {
        _repository = repository;
        _currentUser = currentUser;
        _userService = userService;
    }

    public async Task<PaginationResponse<PushNotificationIntegrationDto>> Handle(GetPushNotificationIntegrationsRequest request, CancellationToken cancellationToken)
    {
        var tenant = _currentUser.GetTenant();

        Guid? operatorId;
        // An admin is filtered by the operator claim only when it holds a parseable Guid; an empty
        // or malformed claim becomes null, which leaves the operator filter off. Non-admins always
        // get an operator, and the call throws if none can be resolved.
        if (_currentUser.IsInRole("Admin"))
        {
            var operatorIdStr = _currentUser.GetOperatorId();
            operatorId = !string.IsNullOrEmpty(operatorIdStr) && Guid.TryParse(operatorIdStr, out var parsedId)
                ? parsedId
                : null;
        }
        else
        {
            operatorId = await PushNotificationOperatorAccess.ResolveCurrentUserOperatorIdAsync(
                _currentUser,
                _userService,
                cancellationToken);
        }

        // Non-positive paging input falls back to defaults: PageNumber 0 and PageSize -5 become
        // page 1 of size 10. These adjusted values are also the ones returned in the response.
        var pageNumber = request.PageNumber <= 0 ? 1 : request.PageNumber;
        var pageSize = request.PageSize <= 0 ? 10 : request.PageSize;

        var spec = new GetPushNotificationIntegrationsSpecification(
            request.Provider,
            request.IsEnabled,
            tenant,
            operatorId,
            request.OperatorName,
            pageNumber,
            pageSize);

        // The count uses a separate specification with the same filters and no paging, so
        // totalCount covers every matching row rather than just this page.
        var countSpec = new GetPushNotificationIntegrationsCountSpecification(
            request.Provider,
            request.IsEnabled,
            tenant,
            operatorId,
            request.OperatorName);

        var integrations = await _repository.ListAsync(spec, cancellationToken);
        var totalCount = await _repository.CountAsync(countSpec, cancellationToken);

        var dtos = integrations.Adapt<List<PushNotificationIntegrationDto>>();

        // Populate OperatorName from navigation property for each dto
        foreach (var dto in dtos)
        {
            // Each dto is matched back to its entity by Id with a linear search per dto.
            // OperatorName stays null when the Operator navigation is not loaded.
            var integration = integrations.FirstOrDefault(i => i.Id == dto.Id);
            dto.OperatorName = integration?.Operator?.Name;
        }

        return new PaginationResponse<PushNotificationIntegrationDto>(dtos, totalCount, pageNumber, pageSize);
    }
}

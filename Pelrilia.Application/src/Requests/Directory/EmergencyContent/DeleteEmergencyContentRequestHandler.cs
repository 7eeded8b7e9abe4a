/*
 * Deletes one emergency content entry after three checks in order: it must exist, it must belong
 * to the current user's tenant, and, for users outside the Admin role, it must belong to the
 * operator in their claim. Each failure throws with a localized message, and only when all of them
 * pass is the entity handed to the repository's DeleteAsync.
 */
using MediatR;
using Microsoft.Extensions.Localization;
using Pelrilia.Application.Common.Exceptions;
using Pelrilia.Application.Common.Interfaces;
using Pelrilia.Application.Common.Persistence;
using Pelrilia.Domain.Schema;

namespace Pelrilia.Application.Requests.Directory.EmergencyContent;

public class DeleteEmergencyContentRequestHandler : IRequestHandler<DeleteEmergencyContentRequest>
{
    private readonly IRepository<Pelrilia.Domain.Schema.EmergencyContent> _repository;
    private readonly ICurrentUser _currentUser;
    private readonly IStringLocalizer<DeleteEmergencyContentRequestHandler> _localizer;

    public DeleteEmergencyContentRequestHandler(
        IRepository<Pelrilia.Domain.Schema.EmergencyContent> repository,
        ICurrentUser currentUser,
        IStringLocalizer<DeleteEmergencyContentRequestHandler> localizer)
    {
        _repository = repository;
        _currentUser = currentUser;
        _localizer = localizer;
    }

    public async Task Handle(DeleteEmergencyContentRequest request, CancellationToken cancellationToken)
    {
        var tenantId = _currentUser.GetTenant();
        // The lookup happens before the tenant check, so an Id from another tenant gives Access
        // denied rather than not found.
        var entity = await _repository.GetByIdAsync(request.Id, cancellationToken)
            ?? throw new NotFoundException(_localizer["Emergency content not found."]);

        if (entity.TenantId != tenantId)
        {
            throw new UnauthorizedException(_localizer["Access denied."]);
        }

        // Admins are still held to their own tenant but may delete content of any operator within
        // it.
        if (!_currentUser.IsInRole("Admin"))
        {
            var operatorIdClaim = _currentUser.GetOperatorId();
            if (string.IsNullOrWhiteSpace(operatorIdClaim) || !Guid.TryParse(operatorIdClaim, out var userOperatorId))
            {
                throw new UnauthorizedException(_localizer["Operator ID not found."]);
            }

            if (entity.OperatorId != userOperatorId)
            {
                throw new UnauthorizedException(_localizer["Access denied."]);
            }
        }

        await _repository.DeleteAsync(entity, cancellationToken);
    }
}

/*
 * Validates and handles a request that flips the active flag of one emergency content item. The
 * handler loads the item and rejects it if it belongs to another tenant. For callers outside the
 * Admin role, it also requires their operator id to match the item's owner. It then calls
 * Deactivate or Activate, saves, and returns the updated item as a DTO.
 */
using Pelrilia.Application.Common.Exceptions;
using Pelrilia.Application.Dto;

namespace Pelrilia.Application.Requests.Directory.EmergencyContent;

public class ToggleEmergencyContentActiveRequestValidator : CustomValidator<ToggleEmergencyContentActiveRequest>
{
    public ToggleEmergencyContentActiveRequestValidator()
    {
        _ = RuleFor(x => x.Id)
            .NotEmpty()
            .WithMessage("Emergency content ID is required.");
    }
}

public class ToggleEmergencyContentActiveRequestHandler : IRequestHandler<ToggleEmergencyContentActiveRequest, EmergencyContentDto>
{
    private readonly IRepository<Domain.Schema.EmergencyContent> _repository;
    private readonly ICurrentUser _currentUser;
    private readonly IStringLocalizer<ToggleEmergencyContentActiveRequestHandler> _localizer;

    public ToggleEmergencyContentActiveRequestHandler(
        IRepository<Domain.Schema.EmergencyContent> repository,
        ICurrentUser currentUser,
        IStringLocalizer<ToggleEmergencyContentActiveRequestHandler> localizer)
    {
        _repository = repository;
        _currentUser = currentUser;
        _localizer = localizer;
    }

    public async Task<EmergencyContentDto> Handle(ToggleEmergencyContentActiveRequest request, CancellationToken cancellationToken)
    {
        var tenantId = _currentUser.GetTenant()!;

        var entity = await _repository.GetByIdAsync(request.Id, cancellationToken)
            ?? throw new NotFoundException(_localizer["Emergency content not found."]);

        // The tenant is checked before the role, so even admins cannot reach another tenant's
        // item.
        if (entity.TenantId != tenantId)
        {
            throw new UnauthorizedException(_localizer["Access denied."]);
        }

        // Operators can only toggle their own content; admins can toggle any content
        if (!_currentUser.IsInRole("Admin"))
        {
            var operatorIdString = _currentUser.GetOperatorId();
            // A missing or non-GUID operator id is refused rather than treated as having no owner.
            if (string.IsNullOrWhiteSpace(operatorIdString) || !Guid.TryParse(operatorIdString, out var roleOperatorId))
            {
                throw new UnauthorizedException(_localizer["Operator ID not found."]);
            }

            if (entity.OperatorId != roleOperatorId)
            {
                throw new UnauthorizedException(_localizer["Access denied."]);
            }
        }

        // Toggle the IsActive status
        if (entity.IsActive)
        {
            entity.Deactivate();
        }
        else
        {
            entity.Activate();
        }

        await _repository.UpdateAsync(entity, cancellationToken);

        // The DTO is mapped after saving, so it shows the toggled state.
        return entity.Adapt<EmergencyContentDto>();
    }
}

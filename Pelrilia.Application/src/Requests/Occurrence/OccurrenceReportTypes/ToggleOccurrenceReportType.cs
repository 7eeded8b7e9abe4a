/*
 * Flips an occurrence report type between active and inactive. The validator only requires a
 * non-empty Id. The handler loads the entity and checks the caller's tenant. For callers outside
 * the Admin role, it also checks the caller's operator id. It then inverts IsActive, saves, and
 * returns the entity's Id.
 */
using Pelrilia.Application.Common.Exceptions;
using Pelrilia.Application.Common.Interfaces;
using Pelrilia.Domain.Schema;
using Pelrilia.Application.Common.Persistence;
using MediatR;
using FluentValidation;
using Pelrilia.Application.Common.Validation;

namespace Pelrilia.Application.Requests.Occurrence.OccurrenceReportTypes;

public class ToggleOccurrenceReportTypeStatusRequestValidator : CustomValidator<ToggleOccurrenceReportTypeStatusRequest>
{
    public ToggleOccurrenceReportTypeStatusRequestValidator()
    {
        RuleFor(x => x.Id)
            .NotEmpty()
            .WithMessage("ID is required.");
    }
}

public class ToggleOccurrenceReportTypeStatusRequestHandler : IRequestHandler<ToggleOccurrenceReportTypeStatusRequest, Guid>
{
    private readonly IRepository<OccurrenceReportType> _repository;
    private readonly ICurrentUser _currentUser;

    public ToggleOccurrenceReportTypeStatusRequestHandler(IRepository<OccurrenceReportType> repository, ICurrentUser currentUser)
    {
        _repository = repository;
        _currentUser = currentUser;
    }

    public async Task<Guid> Handle(ToggleOccurrenceReportTypeStatusRequest request, CancellationToken cancellationToken)
    {
        var reportType = await _repository.GetByIdAsync(request.Id, cancellationToken);
        // A missing record throws NotFoundException before any access check runs.
        _ = reportType ?? throw new NotFoundException("Occurrence Report Type not found");

        // Verify tenant access
        var currentTenant = _currentUser.GetTenant();
        // The tenant comparison only happens when the current user has a non-blank tenant. A user
        // with no tenant value skips this check.
        if (!string.IsNullOrWhiteSpace(currentTenant) && reportType.TenantId != currentTenant)
        {
            throw new UnauthorizedException("Access denied.");
        }

        // For non-admin users, ensure they can only toggle their own operator's types
        if (!_currentUser.IsInRole("Admin"))
        {
            var operatorIdFromJwt = _currentUser.GetOperatorId();
            // A missing or non-Guid operator id is rejected as unauthorized rather than skipped.
            if (string.IsNullOrWhiteSpace(operatorIdFromJwt) || !Guid.TryParse(operatorIdFromJwt, out var userOperatorId))
            {
                throw new UnauthorizedException("Operator ID not found.");
            }
            if (reportType.OperatorId != userOperatorId)
            {
                throw new UnauthorizedException("Access denied.");
            }
        }

        // The new value is the inverse of the stored one, so two successive calls return the type
        // to its starting state.
        reportType.SetActive(!reportType.IsActive);
        await _repository.UpdateAsync(reportType, cancellationToken);
        await _repository.SaveChangesAsync(cancellationToken);

        return reportType.Id;
    }
}

/*
 * Deletes an occurrence report type once the caller is shown to own it. The validator rejects the
 * request when any mapping found through OccurrenceReportTypeMappingsByReportTypeSpec still points
 * at the ID. The handler itself does not repeat that mapping check. It loads the entity, compares
 * its tenant and, for non-admins, its operator against the current user's claims, and only then
 * deletes and saves.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MediatR;
using Ardalis.Specification;
using FluentValidation;
using Pelrilia.Application.Common.Persistence;
using Pelrilia.Application.Common.Interfaces;
using Pelrilia.Application.Common.Validation;
using Pelrilia.Application.Common.Exceptions;
using Pelrilia.Domain.Schema;

namespace Pelrilia.Application.Requests.Occurrence.OccurrenceReportTypes;

/// <summary>
/// Validator for delete occurrence report type requests.
/// </summary>
public class DeleteOccurrenceReportTypeRequestValidator : CustomValidator<DeleteOccurrenceReportTypeRequest>
{
    private readonly IReadRepository<OccurrenceReportTypeMapping> _mappingRepository;

    public DeleteOccurrenceReportTypeRequestValidator(IReadRepository<OccurrenceReportTypeMapping> mappingRepository)
    {
        _mappingRepository = mappingRepository;

        RuleFor(x => x.Id)
            .NotEmpty().WithMessage("ID is required.");

        // Any mapping with a matching ReportTypeId fails this rule, so a type that still has
        // mappings cannot be deleted until they are removed.
        RuleFor(x => x.Id)
            .MustAsync(async (id, cancellationToken) =>
            {
                // Every matching mapping is loaded only to test whether there are any; the list is
                // not used after the Any call.
                var mappings = await _mappingRepository
                    .ListAsync(new OccurrenceReportTypeMappingsByReportTypeSpec(id), cancellationToken);
                return !mappings.Any();
            })
            .WithMessage("Cannot delete occurrence report type that is in use by occurrences. Please remove all references first.");
    }
}

/// <summary>
/// Handler for deleting occurrence report type requests.
/// </summary>
public class DeleteOccurrenceReportTypeRequestHandler : IRequestHandler<DeleteOccurrenceReportTypeRequest, Guid>
{
    private readonly IRepository<OccurrenceReportType> _repository;
    private readonly ICurrentUser _currentUser;

    public DeleteOccurrenceReportTypeRequestHandler(IRepository<OccurrenceReportType> repository, ICurrentUser currentUser)
    {
        _repository = repository;
        _currentUser = currentUser;
    }

    /// <summary>
    /// Handles the deletion of occurrence report type requests.
    /// Validates tenant access and deletes the occurrence report type from the database.
    /// </summary>
    /// <param name="request">The delete occurrence report type request</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>The ID of the deleted occurrence report type</returns>

    public async Task<Guid> Handle(DeleteOccurrenceReportTypeRequest request, CancellationToken cancellationToken)
    {
        // An unknown ID throws NotFoundException before any claim is checked, so it is reported as
        // not found rather than as access denied.
        var reportType = await _repository.GetByIdAsync(request.Id, cancellationToken)
            ?? throw new NotFoundException("Occurrence Report Type not found");

        var tenantClaim = _currentUser.GetTenant();
        // A blank or missing tenant claim skips this comparison; otherwise the stored TenantId
        // must equal the claim exactly.
        if (!string.IsNullOrWhiteSpace(tenantClaim) && reportType.TenantId != tenantClaim)
        {
            throw new UnauthorizedException("Access denied.");
        }

        // Admins bypass only the operator check, not the tenant check above. Other users need an
        // operator claim that parses as a Guid and equals the entity's OperatorId, so a claim such
        // as "abc" fails with Operator ID not found.
        if (!_currentUser.IsInRole("Admin"))
        {
            var operatorIdClaim = _currentUser.GetOperatorId();
            if (string.IsNullOrWhiteSpace(operatorIdClaim) ||
                !Guid.TryParse(operatorIdClaim, out var operatorId))
            {
                throw new UnauthorizedException("Operator ID not found.");
            }
            if (reportType.OperatorId != operatorId)
            {
                throw new UnauthorizedException("Access denied.");
            }
        }
        
        // The entity is saved only after DeleteAsync, and the request's ID is returned as given.
        await _repository.DeleteAsync(reportType, cancellationToken);
        await _repository.SaveChangesAsync(cancellationToken);
        return request.Id;
    }
}

/// <summary>
/// Specification to get occurrence report type mappings by report type ID
/// </summary>
public class OccurrenceReportTypeMappingsByReportTypeSpec : Specification<OccurrenceReportTypeMapping>
{
    public OccurrenceReportTypeMappingsByReportTypeSpec(Guid reportTypeId)
    {
        Query
            .Where(x => x.ReportTypeId == reportTypeId);
    }
}

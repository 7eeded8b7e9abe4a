using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MediatR;
using Ardalis.Specification;
using Mapster;
using Pelrilia.Application.Common.Persistence;
using Pelrilia.Application.Common.Interfaces;
using Pelrilia.Application.Dto;
using Pelrilia.Domain.Schema;

namespace Pelrilia.Application.Requests.Occurrence.OccurrenceReportTypes;

// ============================================================================
// GET ACTIVE OCCURRENCE REPORT TYPES REQUEST
// ============================================================================

/// <summary>
/// Request to get occurrence report types that are marked as active.
/// Designed for dropdowns/selection lists.
/// </summary>
public class GetActiveOccurrenceReportTypesRequest : IRequest<List<OccurrenceReportTypeDto>>
{
    /// <summary>
    /// Optional filter by operator ID. If not provided, returns active occurrence report types for all operators.
    /// </summary>
    public Guid? OperatorId { get; set; }
}

/// <summary>
/// Handler for getting active occurrence report types.
/// </summary>
public class GetActiveOccurrenceReportTypesRequestHandler : IRequestHandler<GetActiveOccurrenceReportTypesRequest, List<OccurrenceReportTypeDto>>
{
    private readonly IReadRepository<OccurrenceReportType> _repository;
    private readonly ICurrentUser _currentUser;
    
    public GetActiveOccurrenceReportTypesRequestHandler(IReadRepository<OccurrenceReportType> repository, ICurrentUser currentUser)
    {
        _repository = repository;
        _currentUser = currentUser;
    }

    /// <summary>
    /// Handles the retrieval of active occurrence report types.
    /// </summary>
    /// <param name="request">The get active occurrence report types request</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>A list of occurrence report type DTOs that are marked as active</returns>
    public async Task<List<OccurrenceReportTypeDto>> Handle(GetActiveOccurrenceReportTypesRequest request, CancellationToken cancellationToken)
    {
        // Non-admins see only their own operator's report types; without a usable operator id the
        // list is empty.
        if (!_currentUser.IsInRole("Admin"))
        {
            if (!Guid.TryParse(_currentUser.GetOperatorId(), out var operatorId))
            {
                return new List<OccurrenceReportTypeDto>();
            }

            request.OperatorId = operatorId;
        }
        // If OperatorId is not provided in request, use the one from the current user
        else if (!request.OperatorId.HasValue && !string.IsNullOrEmpty(_currentUser.GetOperatorId()))
        {
            request.OperatorId = Guid.Parse(_currentUser.GetOperatorId()!);
        }

        var spec = new GetActiveOccurrenceReportTypesSpecification(request.OperatorId);
        var reportTypes = await _repository.ListAsync(spec, cancellationToken);
        return reportTypes.Adapt<List<OccurrenceReportTypeDto>>();
    }
}

/// <summary>
/// Specification to get active occurrence report types with optional operator filtering.
/// </summary>
public class GetActiveOccurrenceReportTypesSpecification : Specification<OccurrenceReportType>
{
    public GetActiveOccurrenceReportTypesSpecification(Guid? operatorId = null)
    {
        Query.Where(x => x.IsActive);

        if (operatorId.HasValue)
        {
            Query.Where(x => x.OperatorId == operatorId.Value);
        }

        Query
            .Include(x => x.Operator)
            .OrderBy(x => x.SortOrder)
            .ThenBy(x => x.Name);
    }
}

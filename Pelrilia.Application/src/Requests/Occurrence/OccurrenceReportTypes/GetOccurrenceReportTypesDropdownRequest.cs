using System;
using System.Collections.Generic;
using System.Linq.Expressions;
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
// GET OCCURRENCE REPORT TYPES DROPDOWN REQUEST
// ============================================================================

/// <summary>
/// Request to get active occurrence report types for dropdown/selection lists.
/// </summary>
public class GetOccurrenceReportTypesDropdownRequest : IRequest<List<OccurrenceReportTypeDropdownDto>>
{
    /// <summary>
    /// Optional filter by operator ID. If not provided, returns occurrence report types for all operators.
    /// </summary>
    public Guid? OperatorId { get; set; }
}

/// <summary>
/// Handler for getting occurrence report types for dropdown/selection lists.
/// </summary>
public class GetOccurrenceReportTypesDropdownRequestHandler : IRequestHandler<GetOccurrenceReportTypesDropdownRequest, List<OccurrenceReportTypeDropdownDto>>
{
    private readonly IReadRepository<OccurrenceReportType> _repository;
    private readonly ICurrentUser _currentUser;
    
    public GetOccurrenceReportTypesDropdownRequestHandler(IReadRepository<OccurrenceReportType> repository, ICurrentUser currentUser)
    {
        _repository = repository;
        _currentUser = currentUser;
    }

    public async Task<List<OccurrenceReportTypeDropdownDto>> Handle(GetOccurrenceReportTypesDropdownRequest request, CancellationToken cancellationToken)
    {
        // Non-admins see only their own operator's report types; without a usable operator id the
        // list is empty.
        if (!_currentUser.IsInRole("Admin"))
        {
            if (!Guid.TryParse(_currentUser.GetOperatorId(), out var operatorId))
            {
                return new List<OccurrenceReportTypeDropdownDto>();
            }

            request.OperatorId = operatorId;
        }
        // If OperatorId is not provided in request, use the one from the current user
        else if (!request.OperatorId.HasValue && !string.IsNullOrEmpty(_currentUser.GetOperatorId()))
        {
            request.OperatorId = Guid.Parse(_currentUser.GetOperatorId()!);
        }

        var spec = new GetOccurrenceReportTypesDropdownSpecification(request);
        var reportTypes = await _repository.ListAsync(spec, cancellationToken);
        return reportTypes.Adapt<List<OccurrenceReportTypeDropdownDto>>();
    }
}

/// <summary>
/// Specification to get active occurrence report types for dropdown,
/// optionally filtered by operator and ordered by sort order then name.
/// </summary>
public class GetOccurrenceReportTypesDropdownSpecification : Specification<OccurrenceReportType>
{
    public GetOccurrenceReportTypesDropdownSpecification(GetOccurrenceReportTypesDropdownRequest request)
    {
        // Filter by IsActive
        Query.Where(x => x.IsActive == true);
        
        // Apply optional filters
        if (request.OperatorId.HasValue)
        {
            Query.Where(x => x.OperatorId == request.OperatorId.Value);
        }
        
        // Order by sort order then name
        Query
            .OrderBy(x => x.SortOrder)
            .ThenBy(x => x.Name);
    }
}

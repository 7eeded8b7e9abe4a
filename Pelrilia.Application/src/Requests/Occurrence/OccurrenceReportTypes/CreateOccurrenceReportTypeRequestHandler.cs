using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MediatR;
using Ardalis.Specification;
using Mapster;
using Pelrilia.Application.Common.Persistence;
using Pelrilia.Application.Common.Interfaces;
using Pelrilia.Application.Common.Exceptions;
using Pelrilia.Domain.Schema;

namespace Pelrilia.Application.Requests.Occurrence.OccurrenceReportTypes;

/// <summary>
/// Handler for creating a new occurrence report type.
/// </summary>
public class CreateOccurrenceReportTypeRequestHandler : IRequestHandler<CreateOccurrenceReportTypeRequest, Guid>
{
    private readonly IRepository<OccurrenceReportType> _repository;
    private readonly ICurrentUser _currentUser;

    public CreateOccurrenceReportTypeRequestHandler(IRepository<OccurrenceReportType> repository, ICurrentUser currentUser)
    {
        _repository = repository;
        _currentUser = currentUser;
    }

    /// <summary>
    /// Handles the creation of a new occurrence report type.
    /// Validates operator access and assigns the next sort order for the operator.
    /// </summary>
    /// <param name="request">The create occurrence report type request</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>The ID of the newly created occurrence report type</returns>
    public async Task<Guid> Handle(CreateOccurrenceReportTypeRequest request, CancellationToken cancellationToken)
    {
        // Check user permissions
        if (!_currentUser.IsInRole("Admin"))
        {
            var operatorIdClaim = _currentUser.GetOperatorId();
            if (string.IsNullOrWhiteSpace(operatorIdClaim) || 
                !Guid.TryParse(operatorIdClaim, out var operatorId))
            {
                throw new UnauthorizedException("Operator ID not found.");
            }
            if (request.OperatorId != operatorId)
            {
                throw new UnauthorizedException("Access denied.");
            }
        }

        // Get the next sort order for this operator
        var maxSortOrderSpec = new GetMaxSortOrderByOperatorSpec(request.OperatorId);
        var existingReportTypes = await _repository.ListAsync(maxSortOrderSpec, cancellationToken);
        var nextSortOrder = existingReportTypes.Any() ? existingReportTypes.Max(x => x.SortOrder) + 1 : 1;

        var reportType = new OccurrenceReportType(request.Name, request.OperatorId, request.Description)
        {
            IsActive = request.IsActive,
            SortOrder = nextSortOrder
        };

        await _repository.AddAsync(reportType, cancellationToken);
        await _repository.SaveChangesAsync(cancellationToken);

        return reportType.Id;
    }
}

/// <summary>
/// Specification to get the maximum sort order for a given operator
/// </summary>
public class GetMaxSortOrderByOperatorSpec : Specification<OccurrenceReportType>
{
    public GetMaxSortOrderByOperatorSpec(Guid operatorId)
    {
        Query
            .Where(x => x.OperatorId == operatorId)
            .OrderByDescending(x => x.SortOrder);
    }
}

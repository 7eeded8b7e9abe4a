using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ardalis.Specification;
using FluentValidation;
using Mapster;
using MediatR;
using Pelrilia.Application.Common.Interfaces;
using Pelrilia.Application.Common.Models;
using Pelrilia.Application.Common.Persistence;
using Pelrilia.Application.Common.Validation;
using Pelrilia.Application.Dto;
using Pelrilia.Domain.Schema;

namespace Pelrilia.Application.Requests.Occurrence.OccurrenceReportTypes;

/// <summary>
/// Validator for GetOccurrenceReportTypesRequest.
/// </summary>
public class GetOccurrenceReportTypesRequestValidator : CustomValidator<GetOccurrenceReportTypesRequest>
{
    public GetOccurrenceReportTypesRequestValidator()
    {
        RuleFor(x => x.OperatorId)
            .Must(id => !id.HasValue || id != Guid.Empty)
            .WithMessage("Operator ID must be a valid GUID if provided.");
        
        RuleFor(x => x.PageNumber)
            .GreaterThanOrEqualTo(1);
        RuleFor(x => x.PageSize)
            .GreaterThanOrEqualTo(1)
            .LessThanOrEqualTo(100);

        // Validate sort parameters
        RuleFor(x => x.SortBy)
            .Must(sortBy => string.IsNullOrEmpty(sortBy) || 
                           new[] { "Name", "SortOrder", "CreatedOn", "IsActive" }.Contains(sortBy, StringComparer.OrdinalIgnoreCase))
            .WithMessage("SortBy must be one of: Name, SortOrder, CreatedOn, IsActive");

        RuleFor(x => x.SortDirection)
            .Must(direction => string.IsNullOrEmpty(direction) || 
                              new[] { "ASC", "DESC" }.Contains(direction, StringComparer.OrdinalIgnoreCase))
            .WithMessage("SortDirection must be ASC or DESC");
    }
}

/// <summary>
/// Request for getting a paged list of occurrence report types, applying filtering, searching, and pagination.
/// </summary>
public class GetOccurrenceReportTypesRequest : PaginationFilter, IRequest<PaginationResponse<OccurrenceReportTypeDto>>
{
    /// <summary>
    /// Optional filter by operator ID. If not provided, returns occurrence report types for all operators.
    /// </summary>
    public Guid? OperatorId { get; set; }

    /// <summary>
    /// Search term to filter occurrence report types by name, description, or operator.
    /// </summary>
    public string? SearchTerm { get; set; }

    /// <summary>
    /// Filter by active status. If null, returns all occurrence report types.
    /// </summary>
    public bool? IsActive { get; set; }
    
    /// <summary>
    /// Field to sort by. Default is "SortOrder".
    /// Valid values: "Name", "SortOrder", "CreatedOn", "IsActive"
    /// </summary>
    public string SortBy { get; set; } = "SortOrder";

    /// <summary>
    /// Sort direction. Default is "ASC" (ascending).
    /// Valid values: "ASC", "DESC"
    /// </summary>
    public string SortDirection { get; set; } = "ASC";
}

/// <summary>
/// Handler for getting a list of occurrence report types, applying filtering, searching, and pagination via specification.
/// </summary>
public class GetOccurrenceReportTypesRequestHandler : IRequestHandler<GetOccurrenceReportTypesRequest, PaginationResponse<OccurrenceReportTypeDto>>
{
    private readonly IReadRepository<OccurrenceReportType> _repository;
    private readonly ICurrentUser _currentUser;

    public GetOccurrenceReportTypesRequestHandler(IReadRepository<OccurrenceReportType> repository, ICurrentUser currentUser)
    {
        _repository = repository;
        _currentUser = currentUser;
    }

    /// <summary>
    /// Handles the retrieval of a list of occurrence report types using specification, supporting filtering, searching, and pagination.
    /// </summary>
    /// <param name="request">The request object containing paging and filtering parameters.</param>
    /// <param name="cancellationToken">Cancellation token for the async operation.</param>
    /// <returns>A paginated response containing a list of occurrence report type DTOs and pagination metadata.</returns>
    public async Task<PaginationResponse<OccurrenceReportTypeDto>> Handle(GetOccurrenceReportTypesRequest request, CancellationToken cancellationToken)
    {
        // Non-admins see only their own operator's report types; without a usable operator id the
        // list is empty.
        if (!_currentUser.IsInRole("Admin"))
        {
            if (!Guid.TryParse(_currentUser.GetOperatorId(), out var operatorId))
            {
                return new PaginationResponse<OccurrenceReportTypeDto>(new List<OccurrenceReportTypeDto>(), 0, request.PageNumber, request.PageSize);
            }

            request.OperatorId = operatorId;
        }
        // If OperatorId is not provided in request, use the one from the current user
        else if (!request.OperatorId.HasValue && !string.IsNullOrEmpty(_currentUser.GetOperatorId()))
        {
            request.OperatorId = Guid.Parse(_currentUser.GetOperatorId()!);
        }

        var spec = new GetOccurrenceReportTypesSpecification(request);
        var reportTypes = await _repository.ListAsync(spec, cancellationToken);
        var totalItems = await _repository.CountAsync(spec, cancellationToken);

        return new PaginationResponse<OccurrenceReportTypeDto>(reportTypes.Adapt<List<OccurrenceReportTypeDto>>(), totalItems, request.PageNumber, request.PageSize);
    }
}

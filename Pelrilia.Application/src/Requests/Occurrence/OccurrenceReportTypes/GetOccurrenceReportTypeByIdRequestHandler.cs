using System;
using System.Threading;
using System.Threading.Tasks;
using MediatR;
using Pelrilia.Application.Common.Persistence;
using Pelrilia.Application.Common.Validation;
using Pelrilia.Application.Dto;
using Pelrilia.Application.Common.Exceptions;
using Mapster;
using FluentValidation;
using Pelrilia.Domain.Schema;

namespace Pelrilia.Application.Requests.Occurrence.OccurrenceReportTypes;

/// <summary>
/// Validator for GetOccurrenceReportTypeByIdRequest.
/// </summary>
public class GetOccurrenceReportTypeByIdRequestValidator : CustomValidator<GetOccurrenceReportTypeByIdRequest>
{
    public GetOccurrenceReportTypeByIdRequestValidator()
    {
        RuleFor(x => x.Id)
            .NotEmpty().WithMessage("ID is required.");
    }
}

/// <summary>
/// Handler for GetOccurrenceReportTypeByIdRequest.
/// </summary>
public class GetOccurrenceReportTypeByIdRequestHandler : IRequestHandler<GetOccurrenceReportTypeByIdRequest, OccurrenceReportTypeDto>
{
    private readonly IReadRepository<OccurrenceReportType> _repository;
    public GetOccurrenceReportTypeByIdRequestHandler(IReadRepository<OccurrenceReportType> repository) => _repository = repository;

    /// <summary>
    /// Handles the retrieval of an occurrence report type by its unique identifier.
    /// </summary>
    /// <param name="request">The get occurrence report type by ID request containing the report type's Guid ID.</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Occurrence report type data transfer object containing report type information</returns>
    public async Task<OccurrenceReportTypeDto> Handle(GetOccurrenceReportTypeByIdRequest request, CancellationToken cancellationToken)
    {
        var reportType = await _repository.GetByIdAsync(request.Id, cancellationToken)
            ?? throw new NotFoundException("Occurrence Report Type not found");
        return reportType.Adapt<OccurrenceReportTypeDto>();
    }
}

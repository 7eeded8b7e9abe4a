/*
 * Defines the category-tree request, with optional operator and active filters, and a validator
 * that rejects an operator Id only when it is explicitly Guid.Empty.
 */
using Ardalis.Specification;
using FluentValidation;
using MediatR;
using Mapster;
using Pelrilia.Application.Common.Persistence;
using Pelrilia.Application.Common.Validation;
using Pelrilia.Application.Dto;
using Pelrilia.Domain.Schema;

namespace Pelrilia.Application.Requests.Occurrence.OccurrenceCategories;

public class GetOccurrenceCategoryTreeRequest : IRequest<List<OccurrenceCategoryTreeDto>>
{
    public Guid? OperatorId { get; set; }
    public bool? IsActive { get; set; }
}

public class GetOccurrenceCategoryTreeRequestValidator : CustomValidator<GetOccurrenceCategoryTreeRequest>
{
    public GetOccurrenceCategoryTreeRequestValidator()
    {
        // A null OperatorId passes; only an explicit Guid.Empty fails.
        RuleFor(x => x.OperatorId)
            .Must(id => !id.HasValue || id.Value != Guid.Empty)
            .WithMessage("Operator ID must be a valid GUID if provided.");
    }
}

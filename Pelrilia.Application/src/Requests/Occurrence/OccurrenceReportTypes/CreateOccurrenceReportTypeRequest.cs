/*
 * Validates a request to create an occurrence report type before it reaches its handler. The
 * operator must be set and the name is required and length-limited. The description's length is
 * checked only when one is given, and neither text may contain angle brackets. A final rule
 * queries the read repository with a name-and-operator specification and fails if any match
 * exists, so one operator cannot hold two types with the same name while different operators can.
 */
using System;
using FluentValidation;
using MediatR;
using Pelrilia.Application.Common.Validation;
using Pelrilia.Application.Common.Exceptions;
using Pelrilia.Application.Common.Persistence;
using SchemaOccurrenceReportType = Pelrilia.Domain.Schema.OccurrenceReportType;

namespace Pelrilia.Application.Requests.Occurrence.OccurrenceReportTypes;

public class CreateOccurrenceReportTypeRequest : IRequest<Guid>
{
    public Guid OperatorId { get; set; }

    public string? Name { get; set; }

    public string? Description { get; set; }

    /// <summary>
    /// New types are active unless the caller sends false.
    /// </summary>
    public bool IsActive { get; set; } = true;
}

public class CreateOccurrenceReportTypeRequestValidator : CustomValidator<CreateOccurrenceReportTypeRequest>
{
    private readonly IReadRepository<SchemaOccurrenceReportType> _repository;

    public CreateOccurrenceReportTypeRequestValidator(
        IReadRepository<SchemaOccurrenceReportType> repository)
    {
        _repository = repository;

        RuleFor(x => x.OperatorId)
            .NotEmpty()
            .WithMessage("Operator ID is required.");

        RuleFor(x => x.Name)
            .NotEmpty()
            .MaximumLength(100)
            .WithMessage("Name is required and must be less than 100 characters.");

        // This is a separate rule so that a bracket in the name reports its own message; a null
        // name passes here because the helper treats null as tag-free.
        RuleFor(x => x.Name)
            .Must(name => !ContainsHtmlTags(name!))
            .WithMessage("Name cannot contain HTML tags.");

        RuleFor(x => x.Description)
            .MaximumLength(1000)
            .WithMessage("Description must be less than 1000 characters.")
            .When(x => !string.IsNullOrEmpty(x.Description));

        RuleFor(x => x.Description)
            .Must(description => !ContainsHtmlTags(description!))
            .WithMessage("Description cannot contain HTML tags.")
            .When(x => !string.IsNullOrEmpty(x.Description));

        RuleFor(x => x)
            .MustAsync(async (request, cancellationToken) => 
                await _repository.FirstOrDefaultAsync(
                    new OccurrenceReportTypeByNameAndOperatorSpec(request.Name!, request.OperatorId),
                    cancellationToken) == null)
            .WithMessage("An occurrence report type with this name already exists for this operator.");
    }

    /// <summary>
    /// Rejects any '&lt;' or '&gt;' anywhere, not only well-formed tags: "a &lt; b" fails just as
    /// "&lt;b&gt;" does, while null or empty returns false.
    /// </summary>
    private static bool ContainsHtmlTags(string? value)
    {
        if (string.IsNullOrEmpty(value))
            return false;

        return value.Contains('<') || value.Contains('>');
    }
}

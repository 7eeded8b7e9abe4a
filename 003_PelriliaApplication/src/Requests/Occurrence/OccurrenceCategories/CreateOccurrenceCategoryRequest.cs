using MediatR;
using Pelrilia.Domain.Schema;
using Pelrilia.Application.Common.Persistence;
using Pelrilia.Application.Common.Validation;
using FluentValidation;

namespace Pelrilia.Application.Requests.Occurrence.OccurrenceCategories;

public class CreateOccurrenceCategoryRequest : IRequest<Guid>
{
    public Guid OperatorId { get; set; }
    public string Name { get; set; } = null!;
    public Guid? ParentId { get; set; }
    public bool IsActive { get; set; } = true;
}

public class CreateOccurrenceCategoryRequestValidator : CustomValidator<CreateOccurrenceCategoryRequest>
{
    private readonly IReadRepository<OccurrenceCategory> _repository;

    public CreateOccurrenceCategoryRequestValidator(IReadRepository<OccurrenceCategory> repository)
    {
        _repository = repository;

        RuleFor(x => x.OperatorId)
            .NotEmpty()
            .WithMessage("Operator ID is required.");

        RuleFor(x => x.Name)
            .NotEmpty()
            .MaximumLength(200)
            .WithMessage("Name is required and must be less than 200 characters.");

        RuleFor(x => x.Name)
            .Must(name => !ContainsHtmlTags(name))
            .WithMessage("Name cannot contain HTML tags.");

        RuleFor(x => x.ParentId)
            .MustAsync(async (parentId, cancellationToken) =>
            {
                // Categories without a parent are top level and need no lookup.
                if (!parentId.HasValue)
                    return true;

                // Only existence is checked; the parent's operator and active state are not
                // compared here.
                var parent = await _repository.GetByIdAsync(parentId.Value, cancellationToken);
                return parent != null;
            })
            .WithMessage("Parent category does not exist.");
    }

    /// <summary>
    /// A null or empty name passes this rule; the NotEmpty rule above is what rejects it.
    /// </summary>
    private static bool ContainsHtmlTags(string value)
    {
        if (string.IsNullOrEmpty(value))
            return false;
        return value.Contains('<') || value.Contains('>');
    }
}

using Pelrilia.Application.Common.Validation;

namespace Pelrilia.Application.Requests.Occurrence.OccurrenceCategories;

/// <summary>
/// Validator for UpdateOccurrenceCategoryRequest that validates:
/// - Id is required and must not be empty
/// - Name is required, max 200 chars, and must not contain HTML tags
/// - ParentId must exist in database if provided and must not be self-referencing
/// </summary>
public class UpdateOccurrenceCategoryRequestValidator : CustomValidator<UpdateOccurrenceCategoryRequest>
{
    private readonly IReadRepository<Domain.Schema.OccurrenceCategory> _repository;

    public UpdateOccurrenceCategoryRequestValidator(IReadRepository<Domain.Schema.OccurrenceCategory> repository)
    {
        _repository = repository;

        RuleFor(x => x.Id)
            .NotEmpty()
            .WithMessage("Occurrence category ID is required.");

        RuleFor(x => x.Name)
            .NotEmpty()
            .MaximumLength(200)
            .WithMessage("Name is required and must be less than 200 characters.");

        RuleFor(x => x.Name)
            .Must(name => !ContainsHtmlTags(name))
            .WithMessage("Name cannot contain HTML tags.");

        // Parent may be null for a root. Pointing to itself fails, and a given parent must exist.
        RuleFor(x => x.ParentId)
            .MustAsync(async (request, parentId, cancellationToken) =>
            {
                if (!parentId.HasValue) return true;
                if (parentId.Value == request.Id) return false; // Prevent self-referencing
                // This lookup is by Id alone, with no tenant or operator filter, and it is done on
                // every update with a parent.
                var parent = await _repository.GetByIdAsync(parentId.Value, cancellationToken);
                return parent != null;
            })
            .WithMessage("Parent category does not exist or cannot be self-referencing.");
    }

    /// <summary>
    /// Any single '&lt;' or '&gt;' counts as a tag, so a name like "a &gt; b" is rejected too. Null
    /// or empty counts as no tags.
    /// </summary>
    private static bool ContainsHtmlTags(string? value)
    {
        if (string.IsNullOrEmpty(value)) return false;
        return value.Contains('<') || value.Contains('>');
    }
}

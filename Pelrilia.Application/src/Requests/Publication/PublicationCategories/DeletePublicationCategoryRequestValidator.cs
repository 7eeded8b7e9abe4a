using FluentValidation;
using Pelrilia.Application.Common.Validation;

namespace Pelrilia.Application.Requests.Publication.PublicationCategories;

/// <summary>
/// Rejects a delete request whose id is Guid.Empty; whether the category exists is left to the
/// handler.
/// </summary>
public class DeletePublicationCategoryRequestValidator : CustomValidator<DeletePublicationCategoryRequest>
{
    public DeletePublicationCategoryRequestValidator()
    {
        RuleFor(x => x.Id)
            .NotEmpty()
            .WithMessage("Publication category ID is required.");
    }
}

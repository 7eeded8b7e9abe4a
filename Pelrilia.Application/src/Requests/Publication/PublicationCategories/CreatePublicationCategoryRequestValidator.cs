/*
 * Validates a create-category request: both ids must be non-empty and must exist in their
 * repositories, and the name must be present, at most 200 characters long and free of angle
 * brackets.
 */
using FluentValidation;
using Pelrilia.Application.Common.Persistence;
using Pelrilia.Application.Common.Validation;
using Pelrilia.Core.Domain.Schema;
using Pelrilia.Domain.Schema;

namespace Pelrilia.Application.Requests.Publication.PublicationCategories;

public class CreatePublicationCategoryRequestValidator : CustomValidator<CreatePublicationCategoryRequest>
{    
    private readonly IReadRepository<DocumentIntegration> _integrationRepository;
    private readonly IReadRepository<Operator> _operatorRepository;
    public CreatePublicationCategoryRequestValidator(
            IReadRepository<DocumentIntegration> integrationRepository,
            IReadRepository<Operator> operatorRepository)
    {
        _integrationRepository = integrationRepository;
        _operatorRepository = operatorRepository;

        RuleFor(x => x.OperatorId)
            .NotEmpty()
            .WithMessage("Operator ID is required.");
        RuleFor(x => x.IntegrationId)
            .NotEmpty()
            .WithMessage("Integration ID is required.");
        // The custom message is attached to the length check; an empty or null name fails NotEmpty
        // with the library's default message.
        RuleFor(x => x.Name)
            .NotEmpty()
            .MaximumLength(200)                        
            .WithMessage("Name is required and must be less than 200 characters.");
        // A null name passes here because the helper returns false on null or empty, which leaves
        // NotEmpty to report it.
        RuleFor(x => x.Name)
            .Must(name => !ContainsHtmlTags(name))
            .WithMessage("Name cannot contain HTML tags.");
        // Each existence check runs a lookup by id, and a missing integration or operator yields
        // its own message.
        RuleFor(x => x.IntegrationId)
            .MustAsync(async (id, cancellationToken) =>
                await _integrationRepository.GetByIdAsync(id, cancellationToken) is not null)
            .WithMessage("Integration does not exist.");

        RuleFor(x => x.OperatorId)
            .MustAsync(async (id, cancellationToken) =>
                await _operatorRepository.GetByIdAsync(id, cancellationToken) is not null)
            .WithMessage("Operator does not exist.");
    }
    /// <summary>
    /// Any '&lt;' or '&gt;' counts, so "a &lt; b" is rejected as well as "&lt;b&gt;".
    /// </summary>
    private static bool ContainsHtmlTags(string value)
    {
        if (string.IsNullOrEmpty(value))
            return false;

        return value.Contains('<') || value.Contains('>');
    }
}

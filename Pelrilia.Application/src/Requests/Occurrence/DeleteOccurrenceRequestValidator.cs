/*
 * Validates a DeleteOccurrenceRequest: its Id must not be empty.
 */
using FluentValidation;
using Pelrilia.Application.Common.Validation;

namespace Pelrilia.Application.Requests.Occurrence;

public class DeleteOccurrenceRequestValidator : CustomValidator<DeleteOccurrenceRequest>
{
    public DeleteOccurrenceRequestValidator()
    {
        RuleFor(x => x.Id)
            .NotEmpty();
    }
}

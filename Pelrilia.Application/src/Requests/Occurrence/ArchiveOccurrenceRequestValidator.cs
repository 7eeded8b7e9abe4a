/*
 * Validates an archive request by requiring its occurrence id to be set to a non-empty value.
 */
using Pelrilia.Application.Common.Interfaces;
using Pelrilia.Application.Common.Persistence;
using Pelrilia.Application.Common.Validation;
using Pelrilia.Domain.Schema;

namespace Pelrilia.Application.Requests.Occurrence;

public class ArchiveOccurrenceRequestValidator : CustomValidator<ArchiveOccurrenceRequest>
{
    public ArchiveOccurrenceRequestValidator()
    {
        RuleFor(x => x.Id).NotEmpty();
    }
}

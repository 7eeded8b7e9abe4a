/*
 * Validates GetJobsByStateRequest: State must be non-empty and exactly one of seven job state
 * names, PageNumber must be at least 1, and PageSize must be from 1 to 100.
 */
using Pelrilia.Application.Common.Validation;
using FluentValidation;

namespace Pelrilia.Application.Requests.Jobs;

public class GetJobsByStateRequestValidator : CustomValidator<GetJobsByStateRequest>
{
    public GetJobsByStateRequestValidator()
    {
        // The comparison is case-sensitive, so "failed" or "SUCCEEDED" fail validation.
        RuleFor(x => x.State)
            .NotEmpty()
            .Must(state => state == "Enqueued" || state == "Failed" || state == "Processing" || state == "Scheduled" || state == "Succeeded" || state == "Awaiting" || state == "Deleted")
            .WithMessage("State must be one of: Enqueued, Failed, Processing, Scheduled, Succeeded, Awaiting, Deleted");

        RuleFor(x => x.PageNumber)
            .GreaterThanOrEqualTo(1);

        RuleFor(x => x.PageSize)
            .GreaterThanOrEqualTo(1)
            .LessThanOrEqualTo(100); // Reasonable max limit for pagination
    }
}

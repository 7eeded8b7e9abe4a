/*
 * Validates a paged sync-log query: page bounds, a status of at most 50 characters, and an end
 * date later than the start date.
 */
using FluentValidation;
using MediatR;
using Pelrilia.Application.Common.Models;
using Pelrilia.Application.Common.Validation;
using Pelrilia.Application.Dto;

namespace Pelrilia.Application.Requests.DocumentIntegrations;

public class GetDocumentIntegrationSyncLogsRequestValidator : CustomValidator<GetDocumentIntegrationSyncLogsRequest>
{
    public GetDocumentIntegrationSyncLogsRequestValidator()
    {
        RuleFor(x => x.PageNumber).GreaterThanOrEqualTo(1);
        RuleFor(x => x.PageSize).GreaterThanOrEqualTo(1).LessThanOrEqualTo(100);
        RuleFor(x => x.Status).MaximumLength(50).When(x => !string.IsNullOrEmpty(x.Status));
        // This rule runs only when both dates are set; GreaterThan is strict, so a start and end
        // both at 10:00 are rejected.
        RuleFor(x => x.EndDate).GreaterThan(x => x.StartDate).When(x => x.StartDate.HasValue && x.EndDate.HasValue)
            .WithMessage("End date must be after start date.");
    }
}

/*
 * Defines a paged request for the jobs linked to one integration. Its validator requires a
 * non-empty IntegrationId, a PageNumber of at least 1 and a PageSize from 1 to 100.
 */
using MediatR;
using Pelrilia.Application.Common.Models;
using Pelrilia.Application.Common.Validation;
using Pelrilia.Application.Dto;
using FluentValidation;

namespace Pelrilia.Application.Requests.Jobs;

public class GetJobsByIntegrationRequest : PaginationFilter, IRequest<JobListDto>
{
    public Guid IntegrationId { get; set; }
}

public class GetJobsByIntegrationRequestValidator : CustomValidator<GetJobsByIntegrationRequest>
{
    public GetJobsByIntegrationRequestValidator()
    {
        RuleFor(x => x.IntegrationId)
            .NotEmpty()
            .WithMessage("Integration ID is required.");

        // Pages are 1-based, and the handler turns PageNumber into the offset (PageNumber − 1) ×
        // PageSize.
        RuleFor(x => x.PageNumber)
            .GreaterThanOrEqualTo(1);

        RuleFor(x => x.PageSize)
            .GreaterThanOrEqualTo(1)
            .LessThanOrEqualTo(100);
    }
}

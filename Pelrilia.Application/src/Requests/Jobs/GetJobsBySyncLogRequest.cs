/*
 * Defines a paged request for the jobs of one sync log. Its validator requires a non-empty
 * SyncLogId, a PageNumber of at least 1 and a PageSize from 1 to 100.
 */
using MediatR;
using Pelrilia.Application.Common.Models;
using Pelrilia.Application.Common.Validation;
using Pelrilia.Application.Dto;
using FluentValidation;

namespace Pelrilia.Application.Requests.Jobs;

public class GetJobsBySyncLogRequest : PaginationFilter, IRequest<JobListDto>
{
    public Guid SyncLogId { get; set; }
}

public class GetJobsBySyncLogRequestValidator : CustomValidator<GetJobsBySyncLogRequest>
{
    public GetJobsBySyncLogRequestValidator()
    {
        RuleFor(x => x.SyncLogId)
            .NotEmpty()
            .WithMessage("Sync Log ID is required.");

        RuleFor(x => x.PageNumber)
            .GreaterThanOrEqualTo(1);

        RuleFor(x => x.PageSize)
            .GreaterThanOrEqualTo(1)
            .LessThanOrEqualTo(100);
    }
}

/*
 * Defines the job delete and requeue requests, each identified by a job ID and answered with a
 * bool, plus a statistics request that carries no input. The validators for delete and requeue
 * reject a null or empty JobId.
 */
using MediatR;
using Pelrilia.Application.Common.Validation;
using Pelrilia.Application.Dto;
using FluentValidation;

namespace Pelrilia.Application.Requests.Jobs;

public class DeleteJobRequest : IRequest<bool>
{
    /// <summary>
    /// This stays null until the caller sets it, and NotEmpty in the validator rejects that case.
    /// </summary>
    public string JobId { get; set; } = null!;
}

public class DeleteJobRequestValidator : CustomValidator<DeleteJobRequest>
{
    public DeleteJobRequestValidator()
    {
        RuleFor(x => x.JobId)
            .NotEmpty()
            .WithMessage("Job ID is required.");
    }
}

public class RequeueJobRequest : IRequest<bool>
{
    public string JobId { get; set; } = null!;
}

public class RequeueJobRequestValidator : CustomValidator<RequeueJobRequest>
{
    public RequeueJobRequestValidator()
    {
        RuleFor(x => x.JobId)
            .NotEmpty()
            .WithMessage("Job ID is required.");
    }
}

public class GetJobStatisticsRequest : IRequest<JobStatisticsDto>
{
}

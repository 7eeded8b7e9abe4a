using MediatR;
using Pelrilia.Application.Common.Models;
using Pelrilia.Application.Common.Validation;
using Pelrilia.Application.Dto;

namespace Pelrilia.Application.Requests.Jobs
{
    /// <summary>
    /// Represents a request to get a list of jobs with optional filtering.
    /// </summary>
    public class GetJobsRequest : PaginationFilter, IRequest<JobListDto>
    {
        /// <summary>
        /// Gets or sets the job state filter.
        /// </summary>
        public string? State { get; set; }
    }

    /// <summary>
    /// Validator for the GetJobsRequest.
    /// </summary>
    public class GetJobsRequestValidator : CustomValidator<GetJobsRequest>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="GetJobsRequestValidator"/> class.
        /// </summary>
        public GetJobsRequestValidator()
        {
            // Page numbers start at 1.
            RuleFor(x => x.PageNumber)
                .GreaterThanOrEqualTo(1);

            // Page size must be between 1 and 100 inclusive.
            RuleFor(x => x.PageSize)
                .GreaterThanOrEqualTo(1)
                .LessThanOrEqualTo(100);

            // The state must match one of the listed names exactly, with the same casing; "failed"
            // is rejected. A null or empty state means no state filter.
            RuleFor(x => x.State)
                .Must(state => string.IsNullOrEmpty(state) ||
                              state == "Enqueued" || state == "Failed" || state == "Processing" ||
                              state == "Scheduled" || state == "Succeeded" || state == "Awaiting" || state == "Deleted")
                .WithMessage("State must be one of: Enqueued, Failed, Processing, Scheduled, Succeeded, Awaiting, Deleted")
                .When(x => !string.IsNullOrEmpty(x.State));
        }
    }
}

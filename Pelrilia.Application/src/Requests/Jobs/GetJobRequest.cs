using MediatR;
using Pelrilia.Application.Common.Validation;
using Pelrilia.Application.Dto;

namespace Pelrilia.Application.Requests.Jobs
{
    /// <summary>
    /// Represents a request to get job details by ID.
    /// </summary>
    public class GetJobRequest : IRequest<JobInfoDto>
    {
        /// <summary>
        /// Gets or sets the job identifier.
        /// </summary>
        public string JobId { get; set; } = null!;
    }

    /// <summary>
    /// Validator for the GetJobRequest.
    /// </summary>
    public class GetJobRequestValidator : CustomValidator<GetJobRequest>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="GetJobRequestValidator"/> class.
        /// </summary>
        public GetJobRequestValidator()
        {
            // NotEmpty rejects both null and an empty job ID string.
            RuleFor(x => x.JobId)
                .NotEmpty()
                .WithMessage("Job ID is required.");
        }
    }
}

using MediatR;
using Pelrilia.Application.Common.Models;
using Pelrilia.Application.Dto;

namespace Pelrilia.Application.Requests.Jobs
{
    /// <summary>
    /// Represents a request to get jobs by state.
    /// </summary>
    public class GetJobsByStateRequest : PaginationFilter, IRequest<JobListDto>
    {
        /// <summary>
        /// Gets or sets the job state filter.
        /// </summary>
        public string State { get; set; } = null!;
    }
}

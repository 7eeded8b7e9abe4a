using MediatR;
using Pelrilia.Application.Common.Caching;
using Pelrilia.Application.Common.Exceptions;
using Pelrilia.Application.Common.Interfaces;
using Pelrilia.Application.Common.Persistence;
using Pelrilia.Application.Dto;
using Pelrilia.Application.Requests.JotformIntegrations;
using Pelrilia.Core.Domain.Schema;
using Pelrilia.Domain.Schema;

namespace Pelrilia.Application.Requests.Forms;

/// <summary>
/// Query to get form details (fields and schema) from Jotform
/// </summary>
public class GetJotformFormDetailsRequest : IRequest<JotformFormDetailsDto>
{
    /// <summary>
    /// Gets or sets the operator ID
    /// </summary>
    public Guid OperatorId { get; set; }

    /// <summary>
    /// Gets or sets the Jotform form ID
    /// </summary>
    public string FormId { get; set; } = default!;
}

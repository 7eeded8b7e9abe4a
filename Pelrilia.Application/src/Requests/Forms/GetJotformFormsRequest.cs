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
/// Get forms from database cache first, then Jotform API and match with database
/// </summary>
public class GetJotformFormsRequest : IRequest<JotformFormsListResponseDto>
{
    /// <summary>
    /// Gets or sets the operator ID to filter forms (required)
    /// </summary>
    public Guid OperatorId { get; set; }

    /// <summary>
    /// Gets or sets the offset for pagination
    /// </summary>
    public int Offset { get; set; }

    /// <summary>
    /// Gets or sets the limit per page
    /// </summary>
    public int Limit { get; set; } = 100;

    /// <summary>
    /// Gets or sets a value indicating whether to force refresh from Jotform API (bypass cache)
    /// </summary>
    public bool ForceRefresh { get; set; }

    /// <summary>
    /// Gets or sets the filter for training flag. If null, returns all forms.
    /// </summary>
    public bool? IsTraining { get; set; }

    /// <summary>
    /// Gets or sets the filter for form flag. If null, returns all forms.
    /// </summary>
    public bool? IsForm { get; set; }
}

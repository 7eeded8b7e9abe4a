using System;
using Pelrilia.Application.Dto;
using MediatR;
using Pelrilia.Application.Common.Models;

namespace Pelrilia.Application.Requests.DocumentIntegrations;

/// <summary>
/// The get document integration sync logs request.
/// </summary>
public class GetDocumentIntegrationSyncLogsRequest : PaginationFilter, IRequest<PaginationResponse<DocumentSyncLogDto>>
{
    /// <summary>
    /// Gets or sets the integration id.
    /// </summary>
    /// <value>
    /// The integration id.
    /// </value>
    public Guid IntegrationId { get; set; }

    /// <summary>
    /// Gets or sets the status.
    /// </summary>
    /// <value>
    /// The status.
    /// </value>
    public string? Status { get; set; }

    /// <summary>
    /// Gets or sets the start date.
    /// </summary>
    /// <value>
    /// The start date.
    /// </value>
    public DateTime? StartDate { get; set; }

    /// <summary>
    /// Gets or sets the end date.
    /// </summary>
    /// <value>
    /// The end date.
    /// </value>
    public DateTime? EndDate { get; set; }
}

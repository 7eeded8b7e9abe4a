using System;

namespace Pelrilia.Application.Requests.DocumentIntegrations;

/// <summary>
/// The sync document integration request.
/// </summary>
public class SyncDocumentIntegrationRequest
{
    /// <summary>
    /// Gets or sets the integration id.
    /// </summary>
    /// <value>
    /// The integration id.
    /// </value>
    public Guid? IntegrationId { get; set; }

    /// <summary>
    /// Gets or sets the sync type.
    /// </summary>
    /// <value>
    /// The sync type.
    /// </value>
    public string? SyncType { get; set; } // Full, Incremental, Manual

    /// <summary>
    /// Gets or sets a value indicating whether force.
    /// </summary>
    /// <value>
    /// A value indicating whether force.
    /// </value>
    public bool Force { get; set; } = false;
}

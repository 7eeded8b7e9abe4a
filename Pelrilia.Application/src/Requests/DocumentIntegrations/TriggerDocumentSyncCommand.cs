using System;
using FluentValidation;
using MediatR;
using Pelrilia.Application.Common.Validation;

namespace Pelrilia.Application.Requests.DocumentIntegrations;

/// <summary>
/// The trigger document sync command.
/// </summary>
public class TriggerDocumentSyncCommand : IRequest<Guid>
{
    /// <summary>
    /// Gets or sets the integration id.
    /// </summary>
    /// <value>
    /// The integration id.
    /// </value>
    public Guid IntegrationId { get; set; }

    /// <summary>
    /// Gets or sets the sync type.
    /// </summary>
    /// <value>
    /// The sync type.
    /// </value>
    public string? SyncType { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether force.
    /// </summary>
    /// <value>
    /// A value indicating whether force.
    /// </value>
    public bool Force { get; set; } = false;
}

/// <summary>
/// The trigger document sync command validator.
/// </summary>
public class TriggerDocumentSyncCommandValidator : CustomValidator<TriggerDocumentSyncCommand>
{
    /// <summary>
    /// Initializes a new instance of the <see cref="TriggerDocumentSyncCommandValidator"/> class.
    /// </summary>
    public TriggerDocumentSyncCommandValidator()
    {
        // Guid.Empty is rejected, so the integration id must be set.
        RuleFor(p => p.IntegrationId)
            .NotEmpty()
            .WithMessage("Integration ID is required.");

        // Matching is ordinal and case-sensitive: "full" or "manual" fail, and null or empty fails
        // NotEmpty first.
        RuleFor(p => p.SyncType)
            .NotEmpty()
            .Must(type => type == "Full" || type == "Incremental" || type == "Manual")
            .WithMessage("Sync type must be 'Full', 'Incremental', or 'Manual'.");
    }
}

/*
 * Asks MediatR to turn automatic syncing on or off for one integration, with a handler answering a
 * Guid, and validates that the integration ID is not Guid.Empty.
 */
using FluentValidation;
using MediatR;
using Pelrilia.Application.Common.Validation;

namespace Pelrilia.Application.Requests.DocumentIntegrations;

public class SetIntegrationAutoSyncStatusRequest : IRequest<Guid>
{
    public Guid IntegrationId { get; set; }
    /// <summary>
    /// True asks for automatic syncing to be on, false for it to be off.
    /// </summary>
    public bool IsAutoSync { get; set; }
}

public class SetIntegrationAutoSyncStatusRequestValidator : CustomValidator<SetIntegrationAutoSyncStatusRequest>
{
    public SetIntegrationAutoSyncStatusRequestValidator()
    {
        RuleFor(x => x.IntegrationId)
            .NotEmpty()
            .WithMessage("Integration ID is required.");
    }
}

/*
 * Asks MediatR to turn one integration on or off, with a handler answering a Guid, and validates
 * that the integration ID is not Guid.Empty.
 */
using FluentValidation;
using MediatR;
using Pelrilia.Application.Common.Validation;

namespace Pelrilia.Application.Requests.DocumentIntegrations;

public class SetIntegrationActiveStatusRequest : IRequest<Guid>
{
    public Guid IntegrationId { get; set; }
    /// <summary>
    /// True asks for the integration to be active, false for it to be inactive.
    /// </summary>
    public bool IsActive { get; set; }
}

public class SetIntegrationActiveStatusRequestValidator : CustomValidator<SetIntegrationActiveStatusRequest>
{
    public SetIntegrationActiveStatusRequestValidator()
    {
        RuleFor(x => x.IntegrationId)
            .NotEmpty()
            .WithMessage("Integration ID is required.");
    }
}

/*
 * Defines a MediatR request to cancel a document sync for one integration, answered with a bool,
 * plus a validator for its ID.
 */
using FluentValidation;
using MediatR;
using Pelrilia.Application.Common.Validation;

namespace Pelrilia.Application.Requests.DocumentIntegrations;

public class CancelDocumentSyncCommand : IRequest<bool>
{
    public Guid IntegrationId { get; set; }
}

public class CancelDocumentSyncCommandValidator : CustomValidator<CancelDocumentSyncCommand>
{
    public CancelDocumentSyncCommandValidator()
    {
        // NotEmpty fails on Guid.Empty, the value left when the caller never sets the ID.
        RuleFor(x => x.IntegrationId)
            .NotEmpty()
            .WithMessage("Integration ID is required.");
    }
}

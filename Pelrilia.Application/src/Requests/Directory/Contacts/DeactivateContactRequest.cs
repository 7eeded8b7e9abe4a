using FluentValidation;
using MediatR;
using Microsoft.Extensions.Localization;
using Pelrilia.Application.Common.Exceptions;
using Pelrilia.Application.Common.Interfaces;
using Pelrilia.Application.Common.Persistence;
using Pelrilia.Application.Common.Validation;
using Pelrilia.Domain.Schema;

namespace Pelrilia.Application.Requests.Directory.Contacts;

/// <summary>
/// Request to deactivate a contact.
/// </summary>
public sealed class DeactivateContactRequest : IRequest
{
    /// <summary>
    /// Contact Id to deactivate.
    /// </summary>
    public Guid Id { get; set; }
}

/// <summary>
/// Validator for <see cref="DeactivateContactRequest"/>.
/// </summary>
public class DeactivateContactRequestValidator : CustomValidator<DeactivateContactRequest>
{
    public DeactivateContactRequestValidator()
    {
        RuleFor(x => x.Id)
            .NotEmpty()
            .WithMessage("Contact ID is required.");
    }
}

/// <summary>
/// Handler for deactivating contacts.
/// </summary>
public class DeactivateContactRequestHandler(
    IRepository<OperatorContact> repository,
    ICurrentUser currentUser,
    IStringLocalizer<DeactivateContactRequestHandler> localizer)
    : IRequestHandler<DeactivateContactRequest>
{
    public async Task Handle(DeactivateContactRequest request, CancellationToken cancellationToken)
    {
        // Tenant isolation: ensure the contact belongs to the caller's tenant
        var tenantId = currentUser.GetTenant();

        var contact = await repository.GetByIdAsync(request.Id, cancellationToken)
            ?? throw new NotFoundException(localizer["Contact not found."]);

        if (contact.TenantId != tenantId)
        {
            throw new UnauthorizedException(localizer["Access denied."]);
        }

        // Authorization check: non-admins can only deactivate contacts for their own operator
        if (!currentUser.IsInRole("Admin"))
        {
            var operatorIdClaim = currentUser.GetOperatorId();
            if (string.IsNullOrWhiteSpace(operatorIdClaim) || !Guid.TryParse(operatorIdClaim, out var currentOperatorId))
            {
                throw new UnauthorizedException(localizer["Operator ID not found."]);
            }

            if (contact.OperatorId != currentOperatorId)
            {
                throw new UnauthorizedException(localizer["Access denied."]);
            }
        }

        contact.Deactivate();
        await repository.UpdateAsync(contact, cancellationToken);
    }
}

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
/// Request to delete a contact.
/// </summary>
public sealed class DeleteContactRequest : IRequest
{
    /// <summary>
    /// Contact Id to delete.
    /// </summary>
    public Guid Id { get; set; }
}

/// <summary>
/// Validator for <see cref="DeleteContactRequest"/>.
/// </summary>
public class DeleteContactRequestValidator : CustomValidator<DeleteContactRequest>
{
    public DeleteContactRequestValidator()
    {
        RuleFor(x => x.Id)
            .NotEmpty()
            .WithMessage("Contact ID is required.");
    }
}

/// <summary>
/// Handler for deleting contacts.
/// </summary>
public class DeleteContactRequestHandler(
    IRepository<OperatorContact> repository,
    ICurrentUser currentUser,
    IStringLocalizer<DeleteContactRequestHandler> localizer)
    : IRequestHandler<DeleteContactRequest>
{
    public async Task Handle(DeleteContactRequest request, CancellationToken cancellationToken)
    {
        // Tenant isolation: ensure the contact belongs to the caller's tenant
        var tenantId = currentUser.GetTenant();

        var contact = await repository.GetByIdAsync(request.Id, cancellationToken)
            ?? throw new NotFoundException(localizer["Contact not found."]);

        if (contact.TenantId != tenantId)
        {
            throw new UnauthorizedException(localizer["Access denied."]);
        }

        // Authorization check: non-admins can only delete contacts for their own operator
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

        await repository.DeleteAsync(contact, cancellationToken);
    }
}

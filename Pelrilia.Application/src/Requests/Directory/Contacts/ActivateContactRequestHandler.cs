/*
 * Activates one operator contact: the validator requires an Id, then the handler loads the
 * contact, checks that it belongs to the caller's tenant and, for anyone not in the Admin role, to
 * the caller's operator, and only then activates and saves it. Every check runs before Activate,
 * so a denied request leaves the entity untouched.
 */
using Pelrilia.Application.Common.Exceptions;

namespace Pelrilia.Application.Requests.Directory.Contacts;

public class ActivateContactRequestValidator : CustomValidator<ActivateContactRequest>
{
    public ActivateContactRequestValidator()
    {
        _ = RuleFor(x => x.Id)
            .NotEmpty()
            .WithMessage("Contact ID is required.");
    }
}

public class ActivateContactRequestHandler(
    IRepository<Domain.Schema.OperatorContact> repository,
    ICurrentUser currentUser,
    IStringLocalizer<ActivateContactRequestHandler> localizer)
    : IRequestHandler<ActivateContactRequest>
{
    public async Task Handle(ActivateContactRequest request, CancellationToken cancellationToken)
    {
        var tenantId = currentUser.GetTenant()!;

        var entity = await repository.GetByIdAsync(request.Id, cancellationToken)
            ?? throw new NotFoundException(localizer["Contact not found."]);

        // Verify access permission
        if (entity.TenantId != tenantId)
        {
            throw new UnauthorizedException(localizer["Access denied."]);
        }

        // Authorization check: non-admins can only activate contacts for their own operator
        if (!currentUser.IsInRole("Admin"))
        {
            var operatorIdClaim = currentUser.GetOperatorId();
            // A missing claim and one that is not a Guid both end in the same Operator ID error.
            if (string.IsNullOrWhiteSpace(operatorIdClaim) || !Guid.TryParse(operatorIdClaim, out var currentOperatorId))
            {
                throw new UnauthorizedException(localizer["Operator ID not found."]);
            }

            if (entity.OperatorId != currentOperatorId)
            {
                throw new UnauthorizedException(localizer["Access denied."]);
            }
        }

        // Activate the contact
        entity.Activate();

        // UpdateAsync saves the activated entity, and it runs only after every access check has
        // passed.
        await repository.UpdateAsync(entity, cancellationToken);
    }
}

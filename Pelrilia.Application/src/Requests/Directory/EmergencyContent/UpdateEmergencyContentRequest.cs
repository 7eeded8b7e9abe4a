/*
 * Defines, validates and applies a partial update to one emergency content item. Every editable
 * field is nullable, and the validator only requires the id and bounds Lang and Title length when
 * they are present. The handler loads the item and applies the same tenant and operator ownership
 * checks as the toggle handler. It then passes the four values to the entity's Update method and
 * saves it.
 */
using Pelrilia.Application.Common.Exceptions;

namespace Pelrilia.Application.Requests.Directory.EmergencyContent;

public class UpdateEmergencyContentRequest : IRequest
{
    public Guid Id { get; set; }

    /// <summary>
    /// Language code (e.g., "en", "zh-HK", "zh-CN")
    /// </summary>
    public string? Lang { get; set; }

    /// <summary>
    /// Title of the emergency content
    /// </summary>
    public string? Title { get; set; }

    /// <summary>
    /// Full content/text
    /// </summary>
    public string? Content { get; set; }

    /// <summary>
    /// Whether this emergency content is currently published/visible
    /// </summary>
    public bool? IsActive { get; set; }
}

public class UpdateEmergencyContentRequestValidator : CustomValidator<UpdateEmergencyContentRequest>
{
    public UpdateEmergencyContentRequestValidator()
    {
        _ = RuleFor(x => x.Id)
            .NotEmpty()
            .WithMessage("Emergency content ID is required.");

        // Length limits apply only to non-empty values; Content has no rule, so text of any length
        // passes validation.
        _ = RuleFor(x => x.Lang)
            .MaximumLength(10)
            .When(x => !string.IsNullOrEmpty(x.Lang));

        _ = RuleFor(x => x.Title)
            .MaximumLength(500)
            .When(x => !string.IsNullOrEmpty(x.Title));
    }
}

public class UpdateEmergencyContentRequestHandler(
    IRepository<Domain.Schema.EmergencyContent> repository,
    ICurrentUser currentUser,
    IStringLocalizer<UpdateEmergencyContentRequestHandler> localizer)
    : IRequestHandler<UpdateEmergencyContentRequest>
{
    public async Task Handle(UpdateEmergencyContentRequest request, CancellationToken cancellationToken)
    {
        var tenantId = currentUser.GetTenant()!;

        var entity = await repository.GetByIdAsync(request.Id, cancellationToken)
            ?? throw new NotFoundException(localizer["Emergency content not found."]);

        // Verify access permission
        if (entity.TenantId != tenantId)
        {
            throw new UnauthorizedException(localizer["Access denied."]);
        }

        // Operators can only update their own content; admins can update any content
        if (!currentUser.IsInRole("Admin"))
        {
            // Non-admins must carry an operator id that parses as a GUID and equals the item's
            // OperatorId.
            var operatorIdString = currentUser.GetOperatorId();
            if (string.IsNullOrWhiteSpace(operatorIdString) || !Guid.TryParse(operatorIdString, out var roleOperatorId))
            {
                throw new UnauthorizedException(localizer["Operator ID not found."]);
            }

            if (entity.OperatorId != roleOperatorId)
            {
                throw new UnauthorizedException(localizer["Access denied."]);
            }
        }

        // Nulls are forwarded unchanged; how Update treats an absent field is decided by the
        // entity.
        entity.Update(
            request.Lang,
            request.Title,
            request.Content,
            request.IsActive);

        // Changes made by Update persist only through this call; nothing is returned to the
        // caller.
        await repository.UpdateAsync(entity, cancellationToken);
    }
}

/*
 * Defines the contact-creation command together with its validator, handler and a lookup
 * specification. The validator checks field lengths, the allowed type values and the icon file
 * extension. For Quick and Emergency contacts that have a grid position, it also queries the read
 * repository through ContactByGridPositionSpecification to reject a slot that is already taken.
 * The handler then confirms that a non-admin caller belongs to the requested operator, uploads any
 * icon as a base64 data URL, builds and stores the contact, and raises a creation notification
 * before returning the new Id.
 */
using System.Text.Json.Serialization;
using Ardalis.Specification;
using FluentValidation;
using MediatR;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Localization;
using Pelrilia.Application.Common.FileStorage;
using Pelrilia.Application.Common.Exceptions;
using Pelrilia.Application.Common.Interfaces;
using Pelrilia.Application.Common.Persistence;
using Pelrilia.Application.Common.Validation;
using Pelrilia.Domain.Common;
using Pelrilia.Domain.Schema;

namespace Pelrilia.Application.Requests.Directory.Contacts;

/// <summary>
/// Request to create a new contact.
/// </summary>
public sealed class CreateContactRequest : IRequest<Guid>
{
    /// <summary>
    /// Associated operator Id.
    /// </summary>
    public Guid OperatorId { get; set; }

    /// <summary>
    /// Contact name (e.g., "Wife", "Mike (Boss)").
    /// </summary>
    public string Name { get; set; } = default!;

    /// <summary>
    /// Contact type: "Operator", "Quick", or "Emergency".
    /// </summary>
    public string Type { get; set; } = "Operator";

    /// <summary>
    /// Phone number (required for Quick and Emergency types).
    /// </summary>
    public string? Phone { get; set; }

    /// <summary>
    /// Short label displayed on buttons (1-12 characters).
    /// </summary>
    public string? ShortLabel { get; set; }

    /// <summary>
    /// Secondary phone number (optional alternative number).
    /// </summary>
    public string? PhoneSecondary { get; set; }

    /// <summary>
    /// Email address (optional).
    /// </summary>
    public string? Email { get; set; }

    /// <summary>
    /// Contact category (e.g., "NOCC", "Vendor", "Security", "Personnel").
    /// </summary>
    public string? Category { get; set; }

    /// <summary>
    /// Department or team (e.g., "NOC", "Fleet Maintenance").
    /// </summary>
    public string? Department { get; set; }

    /// <summary>
    /// Job title (e.g., "NOC Supervisor", "Contractor II").
    /// </summary>
    public string? Title { get; set; }

    /// <summary>
    /// Additional notes (after-hours info, escalation paths, etc.).
    /// </summary>
    public string? Notes { get; set; }

    /// <summary>
    /// Optional icon image.
    /// </summary>
    [JsonIgnore]
    public IFormFile? Icon { get; set; }

    /// <summary>
    /// Fixed grid position (0-99) for Quick Call, Emergency, and Pin Auth buttons.
    /// </summary>
    public int? GridPosition { get; set; }

    /// <summary>
    /// Display order (lower = first).
    /// </summary>
    public int SortOrder { get; set; }
}

/// <summary>
/// Validator for <see cref="CreateContactRequest"/>.
/// </summary>
public class CreateContactRequestValidator : CustomValidator<CreateContactRequest>
{
    /// <summary>
    /// Read-only repository used only by the asynchronous grid-position check.
    /// </summary>
    private readonly IReadRepository<OperatorContact> _repository;

    public CreateContactRequestValidator(IReadRepository<OperatorContact> repository)
    {
        _repository = repository;

        RuleFor(x => x.OperatorId)
            .NotEmpty()
            .WithMessage("Operator ID is required.");

        // Comparison is case-sensitive, so "quick" or "EMERGENCY" fail; the specification used for
        // the grid check compares the type with the same exact strings.
        RuleFor(x => x.Type)
            .NotEmpty()
            .Must(type => type == "Operator" || type == "Quick" || type == "Emergency")
            .WithMessage("Type must be Operator, Quick, or Emergency.");

        RuleFor(x => x.Name)
            .NotEmpty()
            .MaximumLength(200)
            .WithMessage("Name is required and must be less than 200 characters.")
            .Must(name => !ContainsHtmlTags(name))
            .WithMessage("Name cannot contain HTML tags.");

        RuleFor(x => x.ShortLabel)
            .MaximumLength(50)
            .When(x => !string.IsNullOrEmpty(x.ShortLabel));

        // The requirement applies only to Quick and Emergency, so an Operator contact may be
        // created without any phone number.
        RuleFor(x => x.Phone)
            .NotEmpty()
            .When(x => x.Type == "Quick" || x.Type == "Emergency")
            .WithMessage("Phone is required for Quick Call and Emergency contacts.")
            .MaximumLength(50);

        RuleFor(x => x.PhoneSecondary)
            .MaximumLength(50)
            .When(x => !string.IsNullOrEmpty(x.PhoneSecondary));

        // A null or empty email skips the format check entirely rather than failing it.
        RuleFor(x => x.Email)
            .EmailAddress()
            .When(x => !string.IsNullOrEmpty(x.Email))
            .MaximumLength(256);

        RuleFor(x => x.Category)
            .MaximumLength(100)
            .When(x => !string.IsNullOrEmpty(x.Category));

        RuleFor(x => x.Department)
            .MaximumLength(100)
            .When(x => !string.IsNullOrEmpty(x.Department));

        RuleFor(x => x.Title)
            .MaximumLength(100)
            .When(x => !string.IsNullOrEmpty(x.Title));

        RuleFor(x => x.Notes)
            .MaximumLength(1000)
            .When(x => !string.IsNullOrEmpty(x.Notes));

        // A missing icon produces no error here, and HasValidImageExtension also returns true for
        // null as a second guard.
        RuleFor(x => x.Icon)
            .Must(HasValidImageExtension)
            .WithMessage("Icon must be a JPG or PNG image.")
            .When(x => x.Icon != null);

        // The range check applies to every contact type, while the uniqueness rule below applies
        // only to Quick and Emergency.
        RuleFor(x => x.GridPosition)
            .InclusiveBetween(0, 99)
            .When(x => x.GridPosition.HasValue)
            .WithMessage("Grid position must be between 0 and 99.");

        // Validates the whole request because uniqueness depends on operator, type and position
        // together; Operator contacts are never checked, so they may share any slot.
        RuleFor(x => x)
            .MustAsync(HaveUniqueGridPositionForType)
            .When(x => x.GridPosition.HasValue && (x.Type == "Quick" || x.Type == "Emergency"))
            .WithMessage("Grid position is already in use for this contact type.");
    }

    /// <summary>
    /// Succeeds when no stored contact has the same operator, type and grid position. For example,
    /// with a Quick contact already at position 5, a new Emergency contact at 5 passes and a new
    /// Quick contact at 5 fails.
    /// </summary>
    private async Task<bool> HaveUniqueGridPositionForType(CreateContactRequest request, CancellationToken cancellationToken)
    {
        // The null-forgiving Value is covered by the rule's When condition, which requires
        // GridPosition.HasValue before this runs.
        var spec = new ContactByGridPositionSpecification(request.OperatorId, request.Type, request.GridPosition!.Value);
        var existing = await _repository.FirstOrDefaultAsync(spec, cancellationToken);
        return existing == null;
    }

    private static bool ContainsHtmlTags(string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return false;
        }

        // Any angle bracket counts, not just complete tags: "Mike (Boss)" passes while "Mike
        // <Boss>" or "a > b" fail.
        return value.Contains('<') || value.Contains('>');
    }

    private static bool HasValidImageExtension(IFormFile? file)
    {
        if (file is null)
        {
            return true;
        }

        // GetExtension returns only the last dot-delimited suffix, so "photo.backup.PNG" yields
        // ".PNG" and a name without a dot yields an empty string.
        var extension = Path.GetExtension(file.FileName);
        if (string.IsNullOrWhiteSpace(extension))
        {
            // Files without any extension are rejected even if their content is an image.
            return false;
        }

        // Lower-casing makes the test case-insensitive: ".PNG" becomes ".png" and passes, while
        // ".gif" fails. Only the file name is examined, not the content type or the bytes.
        extension = extension.StartsWith('.') ? extension.ToLowerInvariant() : "." + extension.ToLowerInvariant();
        return extension == ".jpg" || extension == ".jpeg" || extension == ".png";
    }
}

/// <summary>
/// Handler for creating new contacts.
/// </summary>
public class CreateContactRequestHandler : IRequestHandler<CreateContactRequest, Guid>
{
    private readonly IRepository<OperatorContact> _repository;
    private readonly IFileStorageService _fileStorage;
    private readonly ICurrentUser _currentUser;
    private readonly IStringLocalizer<CreateContactRequestHandler> _localizer;
    private readonly IEntityNotificationService _entityNotificationService;

    public CreateContactRequestHandler(
        IRepository<OperatorContact> repository,
        IFileStorageService fileStorage,
        ICurrentUser currentUser,
        IStringLocalizer<CreateContactRequestHandler> localizer,
        IEntityNotificationService entityNotificationService)
    {
        _repository = repository;
        _fileStorage = fileStorage;
        _currentUser = currentUser;
        _localizer = localizer;
        _entityNotificationService = entityNotificationService;
    }

    /// <summary>
    /// Returns the new contact's Id once the contact is stored and the notification call has
    /// completed.
    /// </summary>
    public async Task<Guid> Handle(CreateContactRequest request, CancellationToken cancellationToken)
    {
        // Authorization check: non-admins can only create contacts for their own operator
        if (!_currentUser.IsInRole("Admin"))
        {
            // The operator claim arrives as a string; a missing, blank or non-Guid value is
            // refused before any comparison.
            var operatorIdClaim = _currentUser.GetOperatorId();
            if (string.IsNullOrWhiteSpace(operatorIdClaim) || !Guid.TryParse(operatorIdClaim, out var currentOperatorId))
            {
                throw new UnauthorizedException(_localizer["Operator ID not found."]);
            }

            // Admins skip this whole block and may create contacts for any operator.
            if (request.OperatorId != currentOperatorId)
            {
                throw new UnauthorizedException(_localizer["Access denied."]);
            }
        }

        string? iconUrl = null;
        if (request.Icon != null)
        {
            // The icon is uploaded before the entity is built so that the returned URL can be
            // passed into Update.
            iconUrl = await UploadImageAsync<OperatorContact>(request.Icon, cancellationToken);
        }

        // The constructor takes the core fields; the remaining optional values are applied through
        // Update in a second step, with two of its arguments left null.
        var contact = new OperatorContact(request.OperatorId, request.Name, request.Type, request.Phone);
        contact.Update(
            null,
            request.ShortLabel,
            null,
            request.PhoneSecondary,
            request.Email,
            request.Category,
            request.Department,
            request.Title,
            request.Notes,
            iconUrl,
            request.GridPosition,
            request.SortOrder);

        // The contact is stored before notifying, so the notification refers to a persisted
        // entity.
        await _repository.AddAsync(contact, cancellationToken);

        // Send notification with image if contact is active
        await _entityNotificationService.NotifyEntityCreatedAsync(
            contact,
            contact.OperatorId,
            new EntityNotificationConfig
            {
                Title = "New contact added",
                BodyTemplate = "A new contact '{Name}' has been added.",
                Module = "Contact",
                MessageType = "Update",
                BuildData = entity =>
                {
                    // The callback receives the entity as a general object, hence the casts here
                    // and in the image and filter delegates below.
                    var c = (OperatorContact)entity;
                    var data = new Dictionary<string, string>
                    {
                        ["contact_id"] = c.Id.ToString(),
                        ["contact_name"] = c.Name,
                        ["contact_type"] = c.Type
                    };

                    // Optional fields are added only when non-empty, so receivers must treat the
                    // category, department and title keys as possibly absent.
                    if (!string.IsNullOrEmpty(c.Category))
                    {
                        data["contact_category"] = c.Category;
                    }

                    if (!string.IsNullOrEmpty(c.Department))
                    {
                        data["contact_department"] = c.Department;
                    }

                    if (!string.IsNullOrEmpty(c.Title))
                    {
                        data["contact_title"] = c.Title;
                    }

                    return data;
                },
                GetImageUrl = entity => ((OperatorContact)entity).IconUrl,
                ShouldNotify = entity => ((OperatorContact)entity).IsActive
            },
            cancellationToken);

        return contact.Id;
    }

    /// <summary>
    /// Reads the whole upload into memory and wraps it as a data URL such as
    /// "data:image/png;base64,..." because the storage service receives the file content as a
    /// string. The type argument is only forwarded to UploadAsync.
    /// </summary>
    private async Task<string> UploadImageAsync<T>(IFormFile file, CancellationToken cancellationToken)
        where T : class
    {
        await using var stream = file.OpenReadStream();
        using var memoryStream = new MemoryStream();
        await stream.CopyToAsync(memoryStream, cancellationToken);
        var base64 = Convert.ToBase64String(memoryStream.ToArray());
        var dataUrl = $"data:{file.ContentType};base64,{base64}";

        // Extension keeps its leading dot, for example ".png", and is empty when the file name has
        // none.
        var uploadRequest = new FileUploadRequest
        {
            Name = file.FileName,
            Extension = Path.GetExtension(file.FileName),
            Data = dataUrl
        };

        // The returned string becomes the contact's IconUrl through the Update call in Handle.
        return await _fileStorage.UploadAsync<T>(uploadRequest, Domain.Common.FileType.Image, cancellationToken);
    }
}

/// <summary>
/// Specification to find a contact by operator, type, and grid position.
/// </summary>
public class ContactByGridPositionSpecification : Specification<OperatorContact>, ISingleResultSpecification<OperatorContact>
{
    /// <summary>
    /// Type is compared exactly, matching the case-sensitive values the validator admits.
    /// </summary>
    public ContactByGridPositionSpecification(Guid operatorId, string type, int gridPosition)
    {
        // Implementing ISingleResultSpecification is what lets the validator pass this
        // specification to FirstOrDefaultAsync.
        Query.Where(c => c.OperatorId == operatorId && c.Type == type && c.GridPosition == gridPosition);
    }
}

/*
 * Defines the contact update payload and its FluentValidation rules. Every field except Id is
 * optional, and each text rule runs only when its value is non-empty, so omitted fields pass
 * without checks. The icon is checked by its file-name extension. The grid position is checked by
 * range and then by an asynchronous repository lookup. That lookup uses the stored contact's
 * OperatorId and Type to find any other contact that already holds the position.
 */
using FluentValidation;
using MediatR;
using Microsoft.AspNetCore.Http;
using System.ComponentModel;
using System.IO;
using System.Text.Json.Serialization;

namespace Pelrilia.Application.Requests.Directory.Contacts;

public class UpdateContactRequest : IRequest
{
    public Guid Id { get; set; }
    public string? Name { get; set; }
    public string? ShortLabel { get; set; }
    public string? Phone { get; set; }
    public string? PhoneSecondary { get; set; }
    public string? Email { get; set; }
    public string? Category { get; set; }
    public string? Department { get; set; }
    public string? Title { get; set; }
    public string? Notes { get; set; }
    /// <summary>
    /// Sent as form data; its FileName alone decides the extension check below.
    /// </summary>
    public IFormFile? Icon { get; set; }
    /// <summary>
    /// Must be within 0–99 when given, and must not be held by another contact of the same operator
    /// and type.
    /// </summary>
    public int? GridPosition { get; set; }
    public int? SortOrder { get; set; }
}

public class UpdateContactRequestValidator : Common.Validation.CustomValidator<UpdateContactRequest>
{
    /// <summary>
    /// Read-only repository, used only by the grid-position uniqueness check.
    /// </summary>
    private readonly Common.Persistence.IReadRepository<Domain.Schema.OperatorContact> _repository;

    public UpdateContactRequestValidator(
        Common.Persistence.IReadRepository<Domain.Schema.OperatorContact> repository)
    {
        _repository = repository;

        RuleFor(x => x.Id)
            .NotEmpty()
            .WithMessage("Contact ID is required.");

        RuleFor(x => x.Name)
            .MaximumLength(200)
            .When(x => !string.IsNullOrEmpty(x.Name));

        // Any '<' or '>' in the name fails, so "A<b" is rejected even though it is not a full tag.
        RuleFor(x => x.Name)
            .Must(name => !ContainsHtmlTags(name))
            .When(x => !string.IsNullOrEmpty(x.Name))
            .WithMessage("Name cannot contain HTML tags.");

        RuleFor(x => x.ShortLabel)
            .MaximumLength(50)
            .When(x => !string.IsNullOrEmpty(x.ShortLabel));

        RuleFor(x => x.Phone)
            .MaximumLength(50)
            .When(x => !string.IsNullOrEmpty(x.Phone));

        RuleFor(x => x.PhoneSecondary)
            .MaximumLength(50)
            .When(x => !string.IsNullOrEmpty(x.PhoneSecondary));

        RuleFor(x => x.Email)
            .EmailAddress()
            .MaximumLength(256)
            .When(x => !string.IsNullOrEmpty(x.Email));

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

        RuleFor(x => x.Icon)
            .Must(HasValidImageExtension)
            .When(x => x.Icon != null)
            .WithMessage("Icon must be a JPG or PNG image.");

        RuleFor(x => x.GridPosition)
            .InclusiveBetween(0, 99)
            .When(x => x.GridPosition.HasValue)
            .WithMessage("Grid position must be between 0 and 99.");

        // This rule runs on the whole request because the check needs both Id and GridPosition.
        // The 0–99 range rule is a separate rule, so both messages can appear for the same
        // request.
        RuleFor(x => x)
            .MustAsync(HaveUniqueGridPositionForType)
            .When(x => x.GridPosition.HasValue)
            .WithMessage("Grid position is already in use for this contact type.");
    }

    /// <summary>
    /// Loads the stored contact because the request carries no OperatorId or Type, and a position
    /// clash is judged only within that operator and type.
    /// </summary>
    private async Task<bool> HaveUniqueGridPositionForType(UpdateContactRequest request, CancellationToken cancellationToken)
    {
        // Get the contact being updated to find its OperatorId and Type
        var existingContact = await _repository.GetByIdAsync(request.Id, cancellationToken);
        
        if (existingContact == null)
        {
            // Contact doesn't exist, this will be caught by the handler
            return true;
        }

        // Excluding request.Id lets a contact resubmit its own current position without failing.
        // GridPosition is non-null here because the rule's When condition guards it.
        var spec = new ContactByGridPositionExcludingIdSpecification(
            existingContact.OperatorId, 
            existingContact.Type, 
            request.GridPosition!.Value, 
            request.Id);
        var existingContactWithPosition = await _repository.FirstOrDefaultAsync(spec, cancellationToken);
        
        return existingContactWithPosition == null;
    }

    private static bool ContainsHtmlTags(string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return false;
        }

        return value.Contains('<') || value.Contains('>');
    }

    private static bool HasValidImageExtension(IFormFile? file)
    {
        if (file == null)
        {
            return true;
        }

        var extension = System.IO.Path.GetExtension(file.FileName);
        // A file name with no extension, such as "icon", fails.
        if (string.IsNullOrWhiteSpace(extension))
        {
            return false;
        }

        // The extension is lower-cased before matching, so "Photo.PNG" gives ".png" and passes,
        // while ".gif" fails.
        extension = extension.StartsWith('.') ? extension.ToLowerInvariant() : $".{extension.ToLowerInvariant()}";
        return extension is ".jpg" or ".jpeg" or ".png";
    }
}

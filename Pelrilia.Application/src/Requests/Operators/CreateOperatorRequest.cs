/*
 * Defines the input for creating an operator, along with its validator. The input holds core
 * identity fields, optional uploaded images, branding colors, a subscription plan and mobile tab
 * labels. The validator requires a name and a code, and checks the code against existing operators
 * through an asynchronous repository lookup. Length limits on optional text apply only when a
 * value is supplied. Uploaded images are judged by file-name extension alone, which accepts JPG,
 * JPEG or PNG in any letter case.
 */
using Mapster;
using Microsoft.AspNetCore.Http;
using Pelrilia.Application.Common.Persistence;
using Pelrilia.Application.Common.Validation;
using Pelrilia.Domain.Schema;

namespace Pelrilia.Application.Requests.Operators;

public class CreateOperatorRequest : IRequest<Guid>
{
    /// <summary>
    /// The default! initializer tells the compiler these strings are non-null, but they stay null
    /// until binding fills them; the validator's NotEmpty rules reject a request that leaves them
    /// unset.
    /// </summary>
    public string Name { get; set; } = default!;

    public string Code { get; set; } = default!;
    public string? Email { get; set; }
    public string? Country { get; set; }
    public string? Timezone { get; set; }

    /// <summary>Optional logo image file (JPG or PNG) uploaded with the operator creation.</summary>
    public IFormFile? Logo { get; set; }

    /// <summary>Optional mobile background image file uploaded with the operator creation.</summary>
    public IFormFile? MobileBackground { get; set; }

    /// <summary>Optional tablet background image file uploaded with the operator creation.</summary>
    public IFormFile? TabletBackground { get; set; }

    /// <summary>Optional branding overrides.</summary>
    public string? PrimaryColor { get; set; }
    public string? SecondaryColor { get; set; }
    public string? AccentColor { get; set; }
    public string? Tagline { get; set; }

    /// <summary>Subscription plan to assign to the operator.</summary>
    public Guid? SubscriptionPlanId { get; set; }

    // Mobile app theme fields
    public bool DocumentDownloadEnabled { get; set; } = true;
    /// <summary>
    /// Each tab label is optional: null leaves it out of validation, and any supplied value is
    /// limited to 100 characters.
    /// </summary>
    public string? MobileTabLabelPublications { get; set; }
    public string? MobileTabLabelEmergency { get; set; }
    public string? MobileTabLabelContacts { get; set; }
    public string? MobileTabLabelLinks { get; set; }
    public string? MobileTabLabelTrainings { get; set; }
    public string? MobileTabLabelForms { get; set; }
    public string? MobileTabLabelBulletins { get; set; }
    public string? MobileTabLabelExtra { get; set; }
}

public class CreateOperatorRequestValidator : CustomValidator<CreateOperatorRequest>
{
    /// <summary>
    /// Read-only operator lookup, used only by BeUniqueCode.
    /// </summary>
    private readonly IReadRepository<Operator> _repository;

    public CreateOperatorRequestValidator(IReadRepository<Operator> repository)
    {
        _repository = repository;

        RuleFor(x => x.Name)
            .NotEmpty()
            .MaximumLength(200)
            .WithMessage("Name is required and must be less than 200 characters.");

        RuleFor(x => x.Code)
            .NotEmpty()
            .MaximumLength(20)
            .WithMessage("Code is required and must be less than 20 characters.")
            .MustAsync(BeUniqueCode)
            .WithMessage("An operator with this code already exists.");

        // Optional strings are checked only when non-null and non-empty, so a null or empty field
        // never fails its length rule.
        When(x => !string.IsNullOrEmpty(x.Country), () =>
        {
            RuleFor(x => x.Country)
                .MaximumLength(100);
        });

        When(x => !string.IsNullOrEmpty(x.Timezone), () =>
        {
            RuleFor(x => x.Timezone)
                .MaximumLength(100);
        });

        When(x => !string.IsNullOrEmpty(x.Email), () =>
        {
            RuleFor(x => x.Email)
                .MaximumLength(256)
                .EmailAddress();
        });

        // Image rules run only when a file was sent; HasValidImageExtension also accepts null, so
        // an absent file passes either way.
        When(x => x.Logo != null, () =>
        {
            RuleFor(x => x.Logo)
                .Must(HasValidImageExtension)
                .WithMessage("Logo must be a JPG or PNG image.");
        });

        When(x => x.MobileBackground != null, () =>
        {
            RuleFor(x => x.MobileBackground)
                .Must(HasValidImageExtension)
                .WithMessage("Mobile background must be a JPG or PNG image.");
        });

        When(x => x.TabletBackground != null, () =>
        {
            RuleFor(x => x.TabletBackground)
                .Must(HasValidImageExtension)
                .WithMessage("Tablet background must be a JPG or PNG image.");
        });

        When(x => !string.IsNullOrEmpty(x.PrimaryColor), () =>
        {
            RuleFor(x => x.PrimaryColor)
                .MaximumLength(20);
        });
        When(x => !string.IsNullOrEmpty(x.SecondaryColor), () =>
        {
            RuleFor(x => x.SecondaryColor)
                .MaximumLength(20);
        });
        When(x => !string.IsNullOrEmpty(x.AccentColor), () =>
        {
            RuleFor(x => x.AccentColor)
                .MaximumLength(20);
        });
        When(x => !string.IsNullOrEmpty(x.Tagline), () =>
        {
            RuleFor(x => x.Tagline)
                .MaximumLength(500);
        });

        // Tab labels are guarded by a null check rather than IsNullOrEmpty, so an empty label
        // enters the rule but still passes the 100-character limit.
        When(x => x.MobileTabLabelPublications != null, () =>
        {
            RuleFor(x => x.MobileTabLabelPublications)
                .MaximumLength(100);
        });
        When(x => x.MobileTabLabelEmergency != null, () =>
        {
            RuleFor(x => x.MobileTabLabelEmergency)
                .MaximumLength(100);
        });
        When(x => x.MobileTabLabelContacts != null, () =>
        {
            RuleFor(x => x.MobileTabLabelContacts)
                .MaximumLength(100);
        });
        When(x => x.MobileTabLabelLinks != null, () =>
        {
            RuleFor(x => x.MobileTabLabelLinks)
                .MaximumLength(100);
        });
        When(x => x.MobileTabLabelTrainings != null, () =>
        {
            RuleFor(x => x.MobileTabLabelTrainings)
                .MaximumLength(100);
        });
        When(x => x.MobileTabLabelForms != null, () =>
        {
            RuleFor(x => x.MobileTabLabelForms)
                .MaximumLength(100);
        });
        When(x => x.MobileTabLabelBulletins != null, () =>
        {
            RuleFor(x => x.MobileTabLabelBulletins)
                .MaximumLength(100);
        });
        When(x => x.MobileTabLabelExtra != null, () =>
        {
            RuleFor(x => x.MobileTabLabelExtra)
                .MaximumLength(100);
        });
    }

    /// <summary>
    /// Returns true when no operator matches the code, looked up through
    /// OperatorByCodeSpecification and FirstOrDefaultAsync.
    /// </summary>
    private async Task<bool> BeUniqueCode(string code, CancellationToken cancellationToken)
    {
        try
        {
            // The linked source cancels when the caller's token does or after 30 seconds,
            // whichever comes first; both cases surface as OperationCanceledException and are
            // handled below.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            cts.CancelAfter(TimeSpan.FromSeconds(30));

            var operatorByCodeSpec = new OperatorByCodeSpecification(code);
            var existingOperator = await _repository.FirstOrDefaultAsync(operatorByCodeSpec, cts.Token);
            return existingOperator is null;
        }
        catch (OperationCanceledException)
        {
            // Timeout or cancellation: return true to avoid blocking valid requests
            return true;
        }
    }

    /// <summary>
    /// Checks only the file name's extension, not the file content, so a file of another type
    /// passes if its name ends in an accepted extension.
    /// </summary>
    private static bool HasValidImageExtension(IFormFile? file)
    {
        if (file == null)
        {
            return true;
        }

        var extension = Path.GetExtension(file.FileName);
        if (string.IsNullOrWhiteSpace(extension))
        {
            // A name with no extension, such as "logo", yields an empty string and is rejected.
            return false;
        }

        // Normalizes to a lower-case extension with a leading dot; for example "Brand.PNG" gives
        // ".PNG", then ".png", which matches.
        extension = extension.StartsWith('.') ? extension.ToLowerInvariant() : "." + extension.ToLowerInvariant();
        return extension is ".jpg" or ".jpeg" or ".png";
    }
}

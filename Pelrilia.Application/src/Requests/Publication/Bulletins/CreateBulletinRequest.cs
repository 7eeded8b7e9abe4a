/*
 * Defines the payload for creating a bulletin and its validator. The validator requires a
 * non-empty operator that the repository can find and a file whose extension is .pdf in any letter
 * case, and it caps a non-empty title at 300 characters. The extension rule runs only when a file
 * is present, so a missing file yields just the required message.
 */
namespace Pelrilia.Application.Requests.Publication.Bulletins;

public class CreateBulletinRequest : IRequest<Guid>
{
    public Guid OperatorId { get; set; }

    public string Title { get; set; } = string.Empty;

    /// <summary>PDF file to upload (required for creation).</summary>
    public IFormFile? File { get; set; }
}

public class CreateBulletinRequestValidator : CustomValidator<CreateBulletinRequest>
{
    private readonly IReadRepository<Operator> _operatorRepository;

    public CreateBulletinRequestValidator(IReadRepository<Operator> operatorRepository)
    {
        _operatorRepository = operatorRepository;

        RuleFor(x => x.OperatorId)
            .NotEmpty().WithMessage("Operator ID is required.");

        RuleFor(x => x.OperatorId)
            .MustAsync(async (id, ct) => await _operatorRepository.GetByIdAsync(id, ct) != null)
            .WithMessage("Operator does not exist.");

        RuleFor(x => x.File)
            .NotNull().WithMessage("PDF file is required.");

        RuleFor(x => x.File)
            .Must(f => string.Equals(Path.GetExtension(f!.FileName), ".pdf", StringComparison.OrdinalIgnoreCase))
            .WithMessage("Only PDF files are allowed.")
            .When(x => x.File is not null);

        RuleFor(x => x.Title)
            .MaximumLength(300)
            .When(x => !string.IsNullOrEmpty(x.Title));
    }
}

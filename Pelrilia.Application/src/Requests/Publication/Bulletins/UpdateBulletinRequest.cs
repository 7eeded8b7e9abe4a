/*
 * Payload and validator for changing a bulletin, where Title, IsEnabled and File are optional. The
 * validator checks that the Id is non-empty and found by the repository and that OperatorId is
 * non-empty. It also checks that a supplied file ends in .pdf in any letter case and that a
 * non-empty title is at most 300 characters.
 */
namespace Pelrilia.Application.Requests.Publication.Bulletins;

public class UpdateBulletinRequest : IRequest<Guid>
{
    public Guid Id { get; set; }
    public Guid OperatorId { get; set; }
    public string? Title { get; set; }
    public bool? IsEnabled { get; set; }

    /// <summary>Optional PDF file to upload.</summary>
    public IFormFile? File { get; set; }
}

public class UpdateBulletinRequestValidator : CustomValidator<UpdateBulletinRequest>
{
    private readonly IReadRepository<Bulletin> _repository;

    public UpdateBulletinRequestValidator(IReadRepository<Bulletin> repository)
    {
        _repository = repository;

        RuleFor(x => x.Id)
            .NotEmpty()
            .MustAsync(async (id, ct) => await _repository.GetByIdAsync(id, ct) is not null)
            .WithMessage("Bulletin not found.");

        RuleFor(x => x.OperatorId).NotEmpty();

        RuleFor(x => x.File)
            .Must(f => f is null || string.Equals(Path.GetExtension(f.FileName), ".pdf", StringComparison.OrdinalIgnoreCase))
            .WithMessage("Only PDF files are allowed.")
            .When(x => x.File is not null);

        RuleFor(x => x.Title)
            .MaximumLength(300)
            .When(x => !string.IsNullOrEmpty(x.Title));
    }
}

/*
 * Carries the Id of a bulletin to delete; the validator only rejects an empty Guid.
 */
namespace Pelrilia.Application.Requests.Publication.Bulletins;

public class DeleteBulletinRequest(Guid id) : IRequest<Guid>
{
    public Guid Id { get; } = id;
}

public class DeleteBulletinRequestValidator : CustomValidator<DeleteBulletinRequest>
{
    public DeleteBulletinRequestValidator()
    {
        RuleFor(x => x.Id).NotEmpty();
    }
}

namespace Pelrilia.Application.Requests.Publication.Bulletins;

public class DeleteBulletinRequest : IRequest<Guid>
{
    public Guid Id { get; set; }
}

public class DeleteBulletinRequestValidator : CustomValidator<DeleteBulletinRequest>
{
    public DeleteBulletinRequestValidator()
    {
        RuleFor(x => x.Id).NotEmpty();
    }
}

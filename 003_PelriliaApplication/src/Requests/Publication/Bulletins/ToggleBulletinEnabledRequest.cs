namespace Pelrilia.Application.Requests.Publication.Bulletins;

public class ToggleBulletinEnabledRequest : IRequest<Guid>
{
    public Guid Id { get; set; }
}

public class ToggleBulletinEnabledRequestValidator : CustomValidator<ToggleBulletinEnabledRequest>
{
    public ToggleBulletinEnabledRequestValidator()
    {
        RuleFor(x => x.Id).NotEmpty();
    }
}

/*
 * Carries the Id of a bulletin whose enabled flag should be flipped; only an empty Guid is
 * rejected.
 */
namespace Pelrilia.Application.Requests.Publication.Bulletins;

public class ToggleBulletinEnabledRequest(Guid id) : IRequest<Guid>
{
    public Guid Id { get; } = id;
}

public class ToggleBulletinEnabledRequestValidator : CustomValidator<ToggleBulletinEnabledRequest>
{
    public ToggleBulletinEnabledRequestValidator()
    {
        RuleFor(x => x.Id).NotEmpty();
    }
}

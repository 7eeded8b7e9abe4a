/*
 * MediatR request carrying only a bulletin id, with a Guid as its response type.
 */
using MediatR;

namespace Pelrilia.Application.Requests.Publication.Bulletins;

public class ToggleBulletinEnabledRequest(Guid id) : IRequest<Guid>
{
    public Guid Id { get; } = id;
}

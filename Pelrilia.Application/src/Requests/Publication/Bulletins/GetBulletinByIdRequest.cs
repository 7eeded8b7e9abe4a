/*
 * MediatR request carrying only a bulletin id, answered with a BulletinDto.
 */
using MediatR;
using Pelrilia.Application.Dto;

namespace Pelrilia.Application.Requests.Publication.Bulletins;

public class GetBulletinByIdRequest(Guid id) : IRequest<BulletinDto>
{
    public Guid Id { get; } = id;
}

/*
 * Entities expose a list of domain events; the generic form adds a typed Id.
 */
using System.Collections.Generic;

namespace Pelrilia.Domain.Common.Contracts
{
    public interface IEntity
    {
        List<DomainEvent> DomainEvents { get; }
    }

    public interface IEntity<TId> : IEntity
    {
        TId Id { get; }
    }
}

/*
 * Wraps an entity in an updated event; the internal constructor leaves WithEntity as the entry
 * point outside this assembly, with TEntity inferred from the argument and the trigger time set at
 * construction.
 */
using Pelrilia.Domain.Common.Contracts;

namespace Pelrilia.Domain.Common.Events;

public static class EntityUpdatedEvent
{
    public static EntityUpdatedEvent<TEntity> WithEntity<TEntity>(
        TEntity entity)
        where TEntity : IEntity =>
        new(entity);
}

public class EntityUpdatedEvent<TEntity> : DomainEvent
    where TEntity : IEntity
{
    internal EntityUpdatedEvent(TEntity entity) => Entity = entity;

    public TEntity Entity { get; }
}

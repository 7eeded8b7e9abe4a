/*
 * Wraps an entity in a created event; the generic constructor is internal, so code outside this
 * assembly builds it through WithEntity, which infers the type argument from the entity passed in.
 */
using Pelrilia.Domain.Common.Contracts;

namespace Pelrilia.Domain.Common.Events;

public static class EntityCreatedEvent
{
    public static EntityCreatedEvent<TEntity> WithEntity<TEntity>(
        TEntity entity)
        where TEntity : IEntity =>
        new(entity);
}

public class EntityCreatedEvent<TEntity> : DomainEvent
    where TEntity : IEntity
{
    internal EntityCreatedEvent(TEntity entity) => Entity = entity;

    public TEntity Entity { get; }
}

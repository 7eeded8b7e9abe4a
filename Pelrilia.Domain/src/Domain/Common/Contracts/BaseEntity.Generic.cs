/*
 * Holds an Id of any key type and an in-memory list of domain events that NotMapped excludes from
 * database mapping.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace Pelrilia.Domain.Common.Contracts;

public abstract class BaseEntity<TId> : IEntity<TId>
{
    public TId Id { get; protected set; } = default!;

    [NotMapped]
    public List<DomainEvent> DomainEvents { get; } = [];
}

/*
 * Guid-keyed base whose constructor gives each new instance a MassTransit NewId converted to a
 * Guid.
 */
using System.ComponentModel.DataAnnotations.Schema;
using MassTransit;

namespace Pelrilia.Domain.Common.Contracts;

public abstract class BaseEntity : BaseEntity<Guid>
{
    protected BaseEntity()
    {
        Id = NewId.Next().ToGuid();
    }
}

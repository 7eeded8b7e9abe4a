/*
 * Base for domain events; TriggeredOn records the UTC time at which the event object is
 * constructed.
 */
using Pelrilia.Shared.Events;

namespace Pelrilia.Domain.Common.Contracts;

public abstract class DomainEvent : IEvent
{
    public DateTime TriggeredOn { get; protected set; } = DateTime.UtcNow;
}

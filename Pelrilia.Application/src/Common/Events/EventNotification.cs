using MediatR;
using Pelrilia.Shared.Events;

namespace Pelrilia.Application.Common.Events;

/// <summary>
/// Wraps a domain event so that MediatR delivers it to its handlers.
/// </summary>
public class EventNotification<TEvent> : INotification
    where TEvent : IEvent
{
    public EventNotification(TEvent @event) => Event = @event;

    public TEvent Event { get; }
}

public interface IEventNotificationHandler<TEvent> : INotificationHandler<EventNotification<TEvent>>
    where TEvent : IEvent
{
}

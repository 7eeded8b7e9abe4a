namespace Pelrilia.Shared.Events;

/// <summary>
/// Marker for everything that IEventPublisher can publish (domain events).
/// </summary>
public interface IEvent
{
}

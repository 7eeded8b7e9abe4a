/*
 * Holds the JSON serializer, which uses camel-case names, writes enums as their names and cuts
 * reference cycles, plus the publisher that turns a domain event into a MediatR notification.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using MediatR;
using Microsoft.Extensions.Logging;
using Pelrilia.Application.Common.Events;
using Pelrilia.Application.Common.Interfaces;
using Pelrilia.Shared.Events;

namespace Pelrilia.Infrastructure.Common;

public class SystemTextJsonService : ISerializerService
{
    /// <summary>
    /// These options are shared and static; a cyclic reference is written as null instead of
    /// failing.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        ReferenceHandler = ReferenceHandler.IgnoreCycles,
        Converters = { new JsonStringEnumConverter() }
    };

    public string Serialize<T>(T obj) => JsonSerializer.Serialize(obj, Options);

    public T Deserialize<T>(string text) => JsonSerializer.Deserialize<T>(text, Options)!;
}

/// <summary>
/// Publishes a domain event to its MediatR handlers, wrapped in EventNotification of the event's
/// own type.
/// </summary>
public class EventPublisher : IEventPublisher
{
    private readonly ILogger<EventPublisher> _logger;
    private readonly IPublisher _mediator;

    public EventPublisher(ILogger<EventPublisher> logger, IPublisher mediator) =>
        (_logger, _mediator) = (logger, mediator);

    public Task PublishAsync(IEvent @event)
    {
        _logger.LogInformation("Publishing Event : {event}", @event.GetType().Name);
        // Built from the runtime type, so a handler of EventNotification for the concrete event
        // receives it even when called through IEvent; Activator picks the constructor that
        // accepts the event.
        var notification = (INotification)Activator.CreateInstance(
            typeof(EventNotification<>).MakeGenericType(@event.GetType()), @event)!;
        return _mediator.Publish(notification);
    }
}

/*
 * Declares publishing one IEvent asynchronously. The @ prefix lets the C# keyword event serve as
 * the parameter name.
 */
using Pelrilia.Shared.Events;
using Pelrilia.Application.Common.Interfaces;

namespace Pelrilia.Application.Common.Events;
public interface IEventPublisher : ITransientService
{
    Task PublishAsync(IEvent @event);
}

// Stand-in for the Ixtetor.Galralin framework: the distributed event bus, handing each event in process to its handlers (there is no broker here).
using Ixtetor.Galralin.DependencyInjection;
using Microsoft.Extensions.DependencyInjection;

namespace Ixtetor.Galralin.EventBus.Distributed;

public interface IDistributedEventHandler<in TEvent>
{
    Task HandleEventAsync(TEvent eventData);
}

public interface IDistributedEventBus
{
    Task PublishAsync<TEvent>(TEvent eventData, bool onUnitOfWorkComplete = true, bool useOutbox = true);
}

public class LocalDistributedEventBus(IServiceProvider serviceProvider) : IDistributedEventBus, ITransientDependency
{
    public async Task PublishAsync<TEvent>(TEvent eventData, bool onUnitOfWorkComplete = true, bool useOutbox = true)
    {
        foreach (var handler in serviceProvider.GetServices<IDistributedEventHandler<TEvent>>())
        {
            await handler.HandleEventAsync(eventData);
        }
    }
}

using Ixtetor.Galralin.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace EvreVex.Galralin.Notifications;

public abstract class NotificationPublishProvider : ITransientDependency
{
    public abstract string Name { get; }

    public IGalralinLazyServiceProvider ServiceProvider { get; set; }

    protected ILogger Logger => ServiceProvider.LazyGetRequiredService<ILoggerFactory>().CreateLogger(GetType().FullName);

    public Task PublishAsync(NotificationInfo notification, IEnumerable<UserIdentifier> identifiers)
    {
        return PublishAsync(notification, identifiers, default);
    }

    protected abstract Task PublishAsync(NotificationInfo notification, IEnumerable<UserIdentifier> identifiers, CancellationToken cancellationToken = default);
}

using Ixtetor.Galralin.DependencyInjection;

namespace EvreVex.Galralin.Notifications;

public interface INotificationDefinitionManager
{
}

public class NotificationDefinitionManager : INotificationDefinitionManager, ITransientDependency
{
}

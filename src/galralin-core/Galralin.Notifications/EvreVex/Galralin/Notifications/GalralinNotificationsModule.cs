using Ixtetor.Galralin.Modularity;

namespace EvreVex.Galralin.Notifications;

public class GalralinNotificationsModule : GalralinModule
{
}

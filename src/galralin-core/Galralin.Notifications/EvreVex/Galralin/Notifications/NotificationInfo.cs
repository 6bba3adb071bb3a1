namespace EvreVex.Galralin.Notifications;

public class NotificationInfo
{
    public string Id { get; set; }

    public string Name { get; set; }

    public NotificationData Data { get; set; } = new NotificationData();
}

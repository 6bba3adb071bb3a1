namespace EvreVex.Galralin.Notifications;

public class NotificationDefinition
{
    public Dictionary<string, object> Properties { get; } = new();

    public NotificationDefinition WithProperty(string key, object value)
    {
        Properties[key] = value;
        return this;
    }
}

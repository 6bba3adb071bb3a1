/*
 * Attaches a URL to a notification definition as a property under "fcm:url" and reads it back. The
 * data extensions use the same key.
 */
namespace EvreVex.Galralin.Notifications;

public static class NotificationDefinitionExtensions
{
    private const string Prefix = "fcm:";
    private const string ContentTypeKey = $"{Prefix}contentType";
    private const string TopicKey = $"{Prefix}topic";
    private const string UrlKey = $"{Prefix}url";

    public static NotificationDefinition WithUrl(this NotificationDefinition notification, string url)
    {
        // Returns whatever WithProperty returns, so calls can be chained.
        return notification.WithProperty(UrlKey, url);
    }

    public static string GetUrlOrNull(this NotificationDefinition notification)
    {
        // The result of TryGetValue is ignored; a missing key leaves url null, so null is
        // returned.
        notification.Properties.TryGetValue(UrlKey, out var url);
        return url?.ToString();
    }
}

/*
 * Stores and reads a notification's URL in NotificationData under the key "fcm:url".
 */
namespace EvreVex.Galralin.Notifications;

public static class NotificationDataExtensions
{
    private const string Prefix = "fcm:";
    private const string UrlKey = $"{Prefix}url";

    public static void SetUrl(this NotificationData notificationData, string url)
    {
        notificationData.TrySetData(UrlKey, url);
    }

    public static string GetUrlOrNull(this NotificationData notificationData)
    {
        // Returns null when no value is stored, or else the stored value's string form.
        return notificationData.TryGetData(UrlKey)?.ToString();
    }
}

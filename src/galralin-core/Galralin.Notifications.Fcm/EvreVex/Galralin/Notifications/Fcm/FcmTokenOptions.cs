/*
 * Settings for FCM registration tokens, bound from the Galralin:Notifications:Providers:Fcm:Token
 * configuration section.
 */
namespace EvreVex.Galralin.Notifications.Fcm;

public class FcmTokenOptions
{
    /// <summary>
    /// checkTokenReceiving.
    /// </summary>
    public bool CheckTokenReceiving { get; set; } = true;

    public TimeSpan Expiration { get; set; } = TimeSpan.FromDays(30);
    public int ChunkSize { get; set; } = 400;
}

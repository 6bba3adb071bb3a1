/*
 * Options bound from the Galralin:Notifications:Providers:Fcm section; TemplateParamsPrefix feeds
 * the FCM default data mapping.
 */
namespace EvreVex.Galralin.Notifications.Fcm;

public class GalralinNotificationsFcmOptions
{
    /// <summary>
    /// 测试模式
    /// </summary>
    public bool TestMode { get; set; } = false;
    public string TemplateParamsPrefix { get; set; } = "[fcm]";

    public FcmTokenOptions Token { get; set; } = new FcmTokenOptions();
}

/*
 * Sends a title and body, with optional string data, to one or several FCM registration tokens.
 */
using JetBrains.Annotations;
using EvreVex.Galralin.Notifications.AppNotifications;

namespace EvreVex.Galralin.Notifications.Fcm;

public interface IFcmMessageSender
{
    /// <summary>
    /// The publish provider reads each result's IsSuccess, ShouldDeleteToken and Token to log
    /// counts and to report tokens for deletion.
    /// </summary>
    Task<List<SendMessageResult>> SendAsync([NotNull] List<string> registrationTokens, [NotNull] string title, [NotNull] string body, Dictionary<string, string>? data = null, CancellationToken cancellationToken = default);
    Task<SendMessageResult> SendAsync([NotNull] string registrationToken, [NotNull] string title, [NotNull] string body, Dictionary<string, string>? data = null, CancellationToken cancellationToken = default);
}

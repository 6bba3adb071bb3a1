/*
 * Sends notifications to users' devices through Firebase Cloud Messaging. PublishAsync turns user
 * ids into registration tokens, flattens the notification's extra properties into a string
 * payload, and resolves a plain or localized title and message. It then passes all of these to the
 * message sender. The sender's per-token results are used twice: tokens flagged for deletion go
 * out in a distributed event, and the success and failure counts are logged. When no token is
 * found, nothing is sent and only a warning is logged.
 */
using FirebaseAdmin.Messaging;
using JetBrains.Annotations;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using EvreVex.Galralin.Notifications.AppNotifications;
using EvreVex.Galralin.RealTime.Localization;
using Ixtetor.Galralin.EventBus.Distributed;
using Ixtetor.Galralin.Features;
using Ixtetor.Galralin.IdentityDevice.Devices;
using Ixtetor.Galralin.Localization;
using Ixtetor.Galralin.Localization.Extensions;

namespace EvreVex.Galralin.Notifications.Fcm;

public class FcmNotificationPublishProvider : NotificationPublishProvider
{
    public const string ProviderName = "Fcm";
    public override string Name => ProviderName;

    protected IFeatureChecker FeatureChecker { get; }
    protected IFcmUserDeviceTokenStore FcmUserDeviceTokenStore { get; }
    protected IFcmMessageSender FcmMessageSender { get; }
    protected IStringLocalizerFactory LocalizerFactory { get; }
    protected GalralinLocalizationOptions LocalizationOptions { get; }
    protected INotificationDefinitionManager NotificationDefinitionManager { get; }
    /// <summary>
    /// Resolved lazily from the base class's ServiceProvider on first access, so the event bus is
    /// not a constructor dependency.
    /// </summary>
    protected IDistributedEventBus DistributedEventBus => ServiceProvider.LazyGetRequiredService<IDistributedEventBus>();

    public FcmNotificationPublishProvider(
        IFeatureChecker featureChecker,
        IFcmUserDeviceTokenStore fcmUserDeviceTokenStore,
        IFcmMessageSender fcmMessageSender,
        IStringLocalizerFactory localizerFactory,
        IOptions<GalralinLocalizationOptions> localizationOptions,
        INotificationDefinitionManager notificationDefinitionManager)
    {
        FeatureChecker = featureChecker;
        FcmUserDeviceTokenStore = fcmUserDeviceTokenStore;
        FcmMessageSender = fcmMessageSender;
        LocalizerFactory = localizerFactory;
        // The options value is read once here, so the resource list used by GetResource is fixed
        // for this instance.
        LocalizationOptions = localizationOptions.Value;
        NotificationDefinitionManager = notificationDefinitionManager;
    }

    protected override async Task PublishAsync([NotNull] NotificationInfo notification, [NotNull] IEnumerable<UserIdentifier> identifiers, CancellationToken cancellationToken = default)
    {
        // This is a deferred query, so it is enumerated again by the token store and by each log
        // message that joins it.
        var subscribeUserIds = identifiers.Select(x => x.UserId);
        var registrationTokens = await FcmUserDeviceTokenStore.GetBindRegistrationTokensAsync(subscribeUserIds, cancellationToken);
        if (!registrationTokens.Any())
        {
            Logger.LogWarning(
                "Fcm: no DeviceToken {notificationName} {subscribeUserIds}",
                notification.Name,
                subscribeUserIds.JoinAsString(","));
            return;
        }

        // The FCM data payload holds only strings, so each value is converted with ToString and a
        // null value becomes an empty string.
        var data = notification.Data
            .ExtraProperties
            .ToDictionary(kv => kv.Key, kv => kv.Value?.ToString() ?? "");
        // Written after the copy, so it replaces any extra property that already uses the key
        // notificationId.
        data["notificationId"] = notification.Id;

        var (title, message) = await GetTitleMessageAsync(notification);
        var result = await FcmMessageSender.SendAsync(registrationTokens, title, message, data, cancellationToken);

        // Runs before the logging, so stale tokens are reported even when every send failed.
        await PublishTokenToRemoveIfNeededAsync(result);

        var failedSendList = result.Where(x => !x.IsSuccess).ToList();
        var successSendList = result.Where(x => x.IsSuccess).ToList();
        if (failedSendList.Any())
        {
            // For example, if 3 tokens are tried and all 3 fail, this is ALL; if 1 of the 3
            // succeeds, it is SOME.
            var countable = successSendList.Count == 0 ? "ALL" : "SOME";
            Logger.LogWarning(
                "Fcm:Send: Failed to send {countable} messages for {notificationName}({notificationId})\r\n\t{@failedSend}",
                countable,
                notification.Name,
                notification.Id,
                failedSendList);
        }

        // Logged on every send that reaches this point, whether or not the warning above was
        // written.
        Logger.LogDebug(
            "Fcm:Send: Success {notificationName}({notificationId}) succeedCount: {succeedCount} failedCount: {failedCount}  {subscribeUserIds}",
            notification.Name,
            notification.Id,
            successSendList.Count,
            failedSendList.Count,
            subscribeUserIds.JoinAsString(","));
    }

    /// <summary>
    /// 发送删除设备id命令
    /// </summary>
    /// <param name="result"></param>
    protected virtual async Task PublishTokenToRemoveIfNeededAsync(List<SendMessageResult> result)
    {
        // Only results that the sender marked ShouldDeleteToken and that carry a non-blank token
        // are collected; no event is published when this list is empty.
        var tokensToRemove = result.Where(x => x.ShouldDeleteToken && !string.IsNullOrWhiteSpace(x.Token))
            .Select(x => x.Token)
            .ToList();

        if (tokensToRemove.Any())
        {
            await DistributedEventBus.PublishAsync(new DeviceTokensShouldDeleteEto
            {
                Tokens = tokensToRemove
            }, true, true);
        }
    }

    protected virtual async Task<(string title, string message)> GetTitleMessageAsync(NotificationInfo notification)
    {
        string title;
        string message;
        // Plain data carries the title and message as values, and a missing key gives an empty
        // string. Localizable data carries LocalizableStringInfo objects that are resolved through
        // the resource they name.
        if (notification.Data.NeedLocalizer() == false)
        {
            title = notification.Data.TryGetData("title")?.ToString() ?? string.Empty;
            message = notification.Data.TryGetData("message")?.ToString() ?? string.Empty;
        }
        else
        {
            var titleInfo = notification.Data.TryGetData("title").As<LocalizableStringInfo>();
            var titleResource = GetResource(titleInfo.ResourceName);
            var titleLocalizer = await LocalizerFactory.CreateByResourceNameAsync(titleResource.ResourceName);
            // The localizer indexer formats the string named by titleInfo.Name with
            // titleInfo.Values as arguments.
            title = titleLocalizer[titleInfo.Name, titleInfo.Values].Value;

            var messageInfo = notification.Data.TryGetData("message").As<LocalizableStringInfo>();
            var messageResource = GetResource(messageInfo.ResourceName);
            var messageLocalizer = await LocalizerFactory.CreateByResourceNameAsync(messageResource.ResourceName);
            message = messageLocalizer[messageInfo.Name, messageInfo.Values].Value;
        }

        return (title, message);
    }

    private LocalizationResourceBase GetResource(string resourceName)
    {
        // Finds the resource by an exact, case-sensitive name match. First throws
        // InvalidOperationException when no registered resource has that name, and the exception
        // propagates out of PublishAsync.
        return LocalizationOptions.Resources.Values
            .First(x => x.ResourceName.Equals(resourceName));
    }
}

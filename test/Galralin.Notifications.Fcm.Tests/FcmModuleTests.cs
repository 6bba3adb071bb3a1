using System.Globalization;
using EvreVex.Galralin.RealTime.Localization;
using FirebaseAdmin.Messaging;
using Ixtetor.Galralin;
using Ixtetor.Galralin.Caching;
using Ixtetor.Galralin.IdentityDevice.Devices;
using Ixtetor.Galralin.Localization;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Xunit;

// FirebaseMessaging.DefaultInstance is process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EvreVex.Galralin.Notifications.Fcm.Tests;

/// <summary>
/// Runs the notifications FCM module with in-memory configuration and checks its options, its
/// provider, the data mapping, and the sender in test and production mode.
/// </summary>
public class FcmModuleTests
{
    /// <summary>
    /// Prefix of the configuration keys that the module's FCM options bind from, for example
    /// "Galralin:Notifications:Providers:Fcm:Token:ChunkSize".
    /// </summary>
    private const string Fcm = "Galralin:Notifications:Providers:Fcm:";
    /// <summary>
    /// A credential in Google's authorized_user JSON shape. StartAsync supplies it under
    /// Settings:FcmJson when a test passes no settings.
    /// </summary>
    private const string FcmJson = """{"type":"authorized_user","client_id":"id","client_secret":"secret","refresh_token":"token"}""";

    [Fact]
    public async Task Module_binds_its_options_registers_the_provider_and_mapping_and_logs_a_missing_credential()
    {
        var logs = new LogSink();
        // These settings replace the defaults, so Settings:FcmJson is absent, and the error logged
        // below is expected.
        var services = await StartAsync(new() { [Fcm + "TestMode"] = "true", [Fcm + "Token:ChunkSize"] = "7" }, logs);

        Assert.True(services.GetRequiredService<IOptions<GalralinNotificationsFcmOptions>>().Value.TestMode);
        Assert.Equal(7, services.GetRequiredService<IOptions<FcmTokenOptions>>().Value.ChunkSize);
        Assert.Contains(logs.Messages, m => m == "Error: configuration[\"Settings:FcmJson\"] is null");

        var options = services.GetRequiredService<IOptions<GalralinNotificationsPublishOptions>>().Value;
        Assert.IsType<FcmNotificationPublishProvider>(services.GetRequiredService(Assert.Single(options.PublishProviders)));
        var data = new NotificationData();
        // A key with the "[fcm]" prefix wins over the plain key for the FCM provider and is mapped
        // without its prefix, so the title becomes "for FCM".
        data.TrySetData("[fcm]title", "for FCM");
        data.TrySetData("title", "for all");
        data.TrySetData("message", "message");
        var mapped = options.NotificationDataMappings.Map(FcmNotificationPublishProvider.ProviderName, data);
        Assert.Equal(new Dictionary<string, object> { ["title"] = "for FCM", ["message"] = "message" }, mapped.ExtraProperties);
    }

    [Fact]
    public async Task Publish_reaches_each_device_and_deletes_the_unregistered_one()
    {
        var logs = new LogSink();
        var services = await StartAsync(logs: logs);
        var (alice, bob) = (Guid.NewGuid(), Guid.NewGuid());
        var (phone, uninstalled) = (Guid.NewGuid().ToString(), Guid.NewGuid().ToString());
        var devices = services.GetRequiredService<IDeviceRepository>();
        // Each user has one active device, but only the phone's token is registered below. Bob's
        // token is therefore unknown to messaging.
        await devices.InsertAsync(new Device { UserId = alice, ApnToken = phone, IsActive = true });
        await devices.InsertAsync(new Device { UserId = bob, ApnToken = uninstalled, IsActive = true });
        var inbox = FirebaseMessaging.RegisterDevice(phone);
        var data = new NotificationData();
        data.TrySetData("title", "Shipped");
        data.TrySetData("message", "Order 7 is on its way");
        data.SetUrl("shop://orders/7");

        // "n1" is the notification Id that PublishAsync sets.
        await PublishAsync(services, data, alice, bob);

        var message = Assert.Single(inbox);
        Assert.Equal(("Shipped", "Order 7 is on its way"), (message.Notification.Title, message.Notification.Body));
        Assert.Equal(("n1", "shop://orders/7"), (message.Data["notificationId"], message.Data["fcm:url"]));
        // Bob's device is gone after the publish, because its token was reported as unregistered.
        Assert.Equal([phone], (await devices.GetListActiveByUsersAsync([alice, bob])).Select(d => d.ApnToken));

        // A user with no devices: nothing new reaches the inbox, and a warning is logged instead.
        await PublishAsync(services, data, Guid.NewGuid());

        Assert.Single(inbox);
        Assert.Contains(logs.Messages, m => m.StartsWith("Warning: Fcm: no DeviceToken"));
    }

    [Fact]
    public async Task Publish_localizes_the_title_and_message_for_the_current_culture()
    {
        var services = await StartAsync(configure: s => s.Configure<GalralinLocalizationOptions>(o =>
        {
            var resource = new LocalizationResourceBase("Shop");
            // Texts exist only for "fr", so the culture set below selects them. {0} takes
            // Values[0], so "Commande {0} expédiée" becomes "Commande 7 expédiée".
            resource.Texts["fr"] = new() { ["Shipped"] = "Commande {0} expédiée", ["OnItsWay"] = "Elle arrive le {0}" };
            o.Resources[typeof(FcmModuleTests)] = resource;
        }));
        var user = Guid.NewGuid();
        var token = Guid.NewGuid().ToString();
        await services.GetRequiredService<IDeviceRepository>().InsertAsync(new Device { UserId = user, ApnToken = token, IsActive = true });
        var inbox = FirebaseMessaging.RegisterDevice(token);
        var data = new NotificationData();
        data.TrySetData("title", new LocalizableStringInfo { ResourceName = "Shop", Name = "Shipped", Values = [7] });
        data.TrySetData("message", new LocalizableStringInfo { ResourceName = "Shop", Name = "OnItsWay", Values = ["lundi"] });
        CultureInfo.CurrentUICulture = new CultureInfo("fr");

        await PublishAsync(services, data, user);

        var message = Assert.Single(inbox);
        Assert.Equal(("Commande 7 expédiée", "Elle arrive le lundi"), (message.Notification.Title, message.Notification.Body));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task Production_batch_sends_in_chunks_and_caches_a_failed_token_when_checking(bool checkTokenReceiving)
    {
        var logs = new LogSink();
        // A chunk size of 2 with 3 tokens gives two multicast chunks, 2 + 1. Only the first two
        // tokens are registered, so the third fails as Unregistered.
        var services = await StartAsync(new()
        {
            ["Settings:FcmJson"] = FcmJson,
            [Fcm + "Token:ChunkSize"] = "2",
            [Fcm + "Token:CheckTokenReceiving"] = checkTokenReceiving.ToString()
        }, logs);
        var sender = services.GetRequiredService<IFcmMessageSender>();
        var tokens = new[] { Guid.NewGuid().ToString(), Guid.NewGuid().ToString(), Guid.NewGuid().ToString() };
        FirebaseMessaging.RegisterDevice(tokens[0]);
        FirebaseMessaging.RegisterDevice(tokens[1]);

        var results = await sender.SendAsync(tokens.ToList(), "title", "body");

        Assert.Equal(2, logs.Messages.Count(m => m.Contains("Send message multicast (chunk")));
        var failed = Assert.Single(results, r => !r.IsSuccess);
        Assert.Equal((tokens[2], "Unregistered", true), (failed.Token, failed.ErrorCode, failed.ShouldDeleteToken));

        // The token is registered now. With CheckTokenReceiving the earlier failure was cached, so
        // the send answers InvalidToken and nothing arrives. Without it, the message is delivered
        // and ErrorCode is null.
        var inbox = FirebaseMessaging.RegisterDevice(tokens[2]);
        var again = Assert.Single(await sender.SendAsync([tokens[2]], "title", "body"));

        Assert.Equal(checkTokenReceiving ? "InvalidToken" : null, again.ErrorCode);
        Assert.Equal(checkTokenReceiving ? 0 : 1, inbox.Count);
    }

    [Fact]
    public async Task Test_mode_answers_each_token_and_skips_a_cached_one()
    {
        var services = await StartAsync(new() { [Fcm + "TestMode"] = "true" });
        var cached = Guid.NewGuid().ToString();
        // Seeds the cache with a token marked as unable to receive. Test mode still answers every
        // token in input order, but gives this one InvalidToken.
        await services.GetRequiredService<IDistributedCache<FcmTokenCacheItem>>().SetAsync(FcmTokenCacheItem.GetCacheKey(cached),
            new FcmTokenCacheItem { Token = cached, CanReceive = false }, new DistributedCacheEntryOptions());
        var sender = services.GetRequiredService<IFcmMessageSender>();

        var results = await sender.SendAsync(["t1", "t2", cached], "title", "body");

        Assert.Equal(["t1", "t2", cached], results.Select(r => r.Token));
        Assert.Equal("InvalidToken", results[2].ErrorCode);
        Assert.Equal("t1", (await sender.SendAsync("t1", "title", "body")).Token);
        Assert.Equal("InvalidToken", (await sender.SendAsync(cached, "title", "body")).ErrorCode);
    }

    [Fact]
    public async Task Production_single_send_returns_the_message_id()
    {
        // The default settings carry the credential, so the production sender is used, and the
        // extra data reaches the message's Data.
        var services = await StartAsync();
        var token = Guid.NewGuid().ToString();
        var inbox = FirebaseMessaging.RegisterDevice(token);

        var result = await services.GetRequiredService<IFcmMessageSender>()
            .SendAsync(token, "title", "body", new Dictionary<string, string> { ["k"] = "v" });

        Assert.True(result.IsSuccess);
        Assert.NotNull(result.MessageId);
        Assert.Equal("v", Assert.Single(inbox).Data["k"]);
    }

    [Fact]
    public void Url_helpers_keep_the_url_on_the_definition_and_the_data()
    {
        // A definition or data without a URL gives null, not an empty string.
        Assert.Null(new NotificationDefinition().GetUrlOrNull());
        Assert.Equal("shop://a", new NotificationDefinition().WithUrl("shop://a").GetUrlOrNull());
        var data = new NotificationData();
        Assert.Null(data.GetUrlOrNull());
        data.SetUrl("shop://b");
        Assert.Equal("shop://b", data.GetUrlOrNull());
    }

    /// <summary>
    /// Settings replace the default dictionary instead of merging with it, so a test that passes
    /// settings and needs the credential must include Settings:FcmJson itself.
    /// </summary>
    private static Task<IServiceProvider> StartAsync(Dictionary<string, string> settings = null, LogSink logs = null,
        Action<IServiceCollection> configure = null)
    {
        var configuration = new ConfigurationBuilder()
            .AddInMemoryCollection(settings ?? new() { ["Settings:FcmJson"] = FcmJson })
            .Build();
        return GalralinApplication.StartAsync<GalralinNotificationsFcmModule>(configuration, services =>
        {
            // Debug as the minimum level lets messages below Information reach the sink, too.
            services.AddLogging(b => b.SetMinimumLevel(LogLevel.Debug).AddProvider(logs ?? new LogSink()));
            configure?.Invoke(services);
        });
    }

    // As the notifications host does: map the data for each provider and publish through it.
    private static async Task PublishAsync(IServiceProvider services, NotificationData data, params Guid[] userIds)
    {
        var options = services.GetRequiredService<IOptions<GalralinNotificationsPublishOptions>>().Value;
        foreach (var providerType in options.PublishProviders)
        {
            var provider = (NotificationPublishProvider)services.GetRequiredService(providerType);
            // The data is mapped per provider name, so each provider gets its own prefixed keys.
            var notification = new NotificationInfo { Id = "n1", Name = "OrderShipped", Data = options.NotificationDataMappings.Map(provider.Name, data) };
            await provider.PublishAsync(notification, userIds.Select(id => new UserIdentifier { UserId = id }));
        }
    }

    /// <summary>
    /// One instance serves as both provider and logger for every category, so all messages land in
    /// one list as "Level: text", which the assertions match against.
    /// </summary>
    private class LogSink : ILoggerProvider, ILogger
    {
        public List<string> Messages { get; } = new();

        public ILogger CreateLogger(string categoryName) => this;

        public IDisposable BeginScope<TState>(TState state) => null;

        public bool IsEnabled(LogLevel logLevel) => true;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
        {
            Messages.Add($"{logLevel}: {formatter(state, exception)}");
        }

        public void Dispose()
        {
        }
    }
}

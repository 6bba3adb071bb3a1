/*
 * Wires FCM into the notification system. ConfigureServices binds the token and FCM options from
 * configuration, registers the FCM publish provider, and sets up its default data mapping. At
 * application start, the module creates the Firebase default app from a JSON credential held in
 * configuration. If that credential is blank, the module only logs an error and startup continues.
 */
using FirebaseAdmin;
using FirebaseAdmin.Messaging;
using Google.Apis.Auth.OAuth2;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using EvreVex.Galralin.Notifications;
using Ixtetor.Galralin;
using Ixtetor.Galralin.IdentityDevice;
using Ixtetor.Galralin.Modularity;
using Ixtetor.Galralin.Options;

namespace EvreVex.Galralin.Notifications.Fcm;

[DependsOn(typeof(GalralinNotificationsModule),
    typeof(IdentityDeviceDomainModule))]
public class GalralinNotificationsFcmModule : GalralinModule
{
    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        var configuration = context.Services.GetConfiguration();

        Configure<FcmTokenOptions>(configuration.GetSection("Galralin:Notifications:Providers:Fcm:Token"));

        #region FcmOptions
        var preFcmActions = context.Services.GetPreConfigureActions<GalralinNotificationsFcmOptions>();

        Configure<GalralinNotificationsFcmOptions>(options =>
        {
            // Pre-configure actions run first, so values bound from configuration next override
            // them.
            preFcmActions.Configure(options);
            configuration.Bind("Galralin:Notifications:Providers:Fcm", options);
        });

        Configure<GalralinNotificationsPublishOptions>(options =>
        {
            options.PublishProviders.Add<FcmNotificationPublishProvider>();
            
            // This builds a separate options instance from the pre-configure actions alone. The
            // mapping lambda then captures that instance's prefix.
            var fcmOptions = preFcmActions.Configure();

            // Every notification data object sent through the Fcm provider is converted to
            // standard data using the captured prefix.
            options.NotificationDataMappings.MappingDefault(FcmNotificationPublishProvider.ProviderName,
                (data) => NotificationData.ToStandardData(fcmOptions.TemplateParamsPrefix, data));
        });
        
        #endregion
    }

    public override async Task OnApplicationInitializationAsync(ApplicationInitializationContext context)
    {
        var logger = context.ServiceProvider.GetRequiredService<ILogger<GalralinNotificationsFcmModule>>();
        
        //配置Fcm
        var configuration = context.ServiceProvider.GetRequiredService<IConfiguration>();
        var fcmJson = configuration["Settings:FcmJson"];
        if (!string.IsNullOrWhiteSpace(fcmJson))
        {
            // Creates the process-wide default Firebase app with the service-account JSON as its
            // credential.
            FirebaseApp.Create(new AppOptions()
            {
                Credential = GoogleCredential.FromJson(fcmJson)
            });
        }
        else
        {
            logger.LogError("configuration[\"Settings:FcmJson\"] is null");
        }

        await base.OnApplicationInitializationAsync(context);
    }
}

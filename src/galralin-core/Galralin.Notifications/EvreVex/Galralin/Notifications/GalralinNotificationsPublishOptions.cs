namespace EvreVex.Galralin.Notifications;

public class GalralinNotificationsPublishOptions
{
    public NotificationPublishProviderList PublishProviders { get; } = new();

    public NotificationDataMappingDictionary NotificationDataMappings { get; } = new();
}

public class NotificationPublishProviderList : List<Type>
{
    public void Add<TProvider>() where TProvider : NotificationPublishProvider
    {
        Add(typeof(TProvider));
    }
}

public class NotificationDataMappingDictionary : Dictionary<string, Func<NotificationData, NotificationData>>
{
    public void MappingDefault(string providerName, Func<NotificationData, NotificationData> mappingFunc)
    {
        this[providerName] = mappingFunc;
    }

    /// <summary>
    /// The data that the provider named <paramref name="providerName"/> publishes: mapped when it has a mapping.
    /// </summary>
    public NotificationData Map(string providerName, NotificationData data)
    {
        return TryGetValue(providerName, out var mappingFunc) ? mappingFunc(data) : data;
    }
}

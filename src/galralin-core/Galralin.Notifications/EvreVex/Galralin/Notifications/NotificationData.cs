using EvreVex.Galralin.RealTime.Localization;

namespace EvreVex.Galralin.Notifications;

public class NotificationData
{
    public Dictionary<string, object> ExtraProperties { get; } = new();

    public void TrySetData(string key, object value)
    {
        ExtraProperties[key] = value;
    }

    public object TryGetData(string key)
    {
        return ExtraProperties.GetValueOrDefault(key);
    }

    /// <summary>
    /// True when "title" and "message" are <see cref="LocalizableStringInfo"/> to localize rather than plain strings.
    /// </summary>
    public bool NeedLocalizer()
    {
        return TryGetData("title") is LocalizableStringInfo && TryGetData("message") is LocalizableStringInfo;
    }

    /// <summary>
    /// A copy of <paramref name="data"/> where an entry whose key starts with <paramref name="prefix"/>
    /// replaces the entry under the key without it.
    /// </summary>
    public static NotificationData ToStandardData(string prefix, NotificationData data)
    {
        var result = new NotificationData();
        foreach (var (key, value) in data.ExtraProperties.OrderBy(x => x.Key.StartsWith(prefix, StringComparison.Ordinal)))
        {
            result.ExtraProperties[key.StartsWith(prefix, StringComparison.Ordinal) ? key[prefix.Length..] : key] = value;
        }

        return result;
    }
}

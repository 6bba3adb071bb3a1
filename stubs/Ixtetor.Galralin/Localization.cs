// Stand-in for the Ixtetor.Galralin framework: localization resources held in memory, texts by culture.
using System.Globalization;
using Ixtetor.Galralin.DependencyInjection;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Options;

namespace Ixtetor.Galralin.Localization;

public class GalralinLocalizationOptions
{
    public Dictionary<Type, LocalizationResourceBase> Resources { get; } = new();
}

public class LocalizationResourceBase(string resourceName)
{
    public string ResourceName { get; } = resourceName;

    /// <summary>Culture name to (text name to text).</summary>
    public Dictionary<string, Dictionary<string, string>> Texts { get; } = new();
}

public class GalralinStringLocalizerFactory(IOptions<GalralinLocalizationOptions> options) : IStringLocalizerFactory, ITransientDependency
{
    public IStringLocalizer Create(Type resourceSource)
    {
        return new GalralinStringLocalizer(options.Value.Resources[resourceSource]);
    }

    public IStringLocalizer Create(string baseName, string location)
    {
        return new GalralinStringLocalizer(options.Value.Resources.Values.First(r => r.ResourceName == baseName));
    }
}

public class GalralinStringLocalizer(LocalizationResourceBase resource) : IStringLocalizer
{
    public LocalizedString this[string name] => this[name, []];

    public LocalizedString this[string name, params object[] arguments]
    {
        get
        {
            var found = CurrentTexts().TryGetValue(name, out var text);
            return new LocalizedString(name, found ? string.Format(text, arguments) : name, !found);
        }
    }

    public IEnumerable<LocalizedString> GetAllStrings(bool includeParentCultures)
    {
        return CurrentTexts().Select(t => new LocalizedString(t.Key, t.Value));
    }

    private Dictionary<string, string> CurrentTexts()
    {
        return resource.Texts.GetValueOrDefault(CultureInfo.CurrentUICulture.Name) ?? new();
    }
}

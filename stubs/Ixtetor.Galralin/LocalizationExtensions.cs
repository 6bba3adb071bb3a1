// Stand-in for the Ixtetor.Galralin framework: finding a localizer by its resource's name.
using Microsoft.Extensions.Localization;

namespace Ixtetor.Galralin.Localization.Extensions;

public static class StringLocalizerFactoryExtensions
{
    public static Task<IStringLocalizer> CreateByResourceNameAsync(this IStringLocalizerFactory localizerFactory, string resourceName)
    {
        return Task.FromResult(localizerFactory.Create(resourceName, string.Empty));
    }
}

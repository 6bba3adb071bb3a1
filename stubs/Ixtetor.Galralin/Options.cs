// Stand-in for the Ixtetor.Galralin framework: pre-configure actions and the configuration kept in the services.
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Ixtetor.Galralin.Options;

public class PreConfigureActionList<TOptions> : List<Action<TOptions>> where TOptions : new()
{
    public void Configure(TOptions options)
    {
        ForEach(action => action(options));
    }

    public TOptions Configure()
    {
        var options = new TOptions();
        Configure(options);
        return options;
    }
}

public static class GalralinServiceCollectionExtensions
{
    public static PreConfigureActionList<TOptions> GetPreConfigureActions<TOptions>(this IServiceCollection services) where TOptions : new()
    {
        var actions = (PreConfigureActionList<TOptions>)services
            .FirstOrDefault(d => d.ServiceType == typeof(PreConfigureActionList<TOptions>))?.ImplementationInstance;
        if (actions == null)
        {
            services.AddSingleton(actions = new PreConfigureActionList<TOptions>());
        }

        return actions;
    }

    public static IConfiguration GetConfiguration(this IServiceCollection services)
    {
        return (IConfiguration)services.First(d => d.ServiceType == typeof(IConfiguration)).ImplementationInstance;
    }
}

// Stand-in for the Ixtetor.Galralin framework: modules and the contexts the starter hands them.
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Ixtetor.Galralin.Modularity;

public abstract class GalralinModule
{
    internal IServiceCollection Services { get; set; }

    public virtual void ConfigureServices(ServiceConfigurationContext context)
    {
    }

    public virtual Task OnApplicationInitializationAsync(ApplicationInitializationContext context)
    {
        return Task.CompletedTask;
    }

    protected void Configure<TOptions>(Action<TOptions> configureOptions) where TOptions : class
    {
        Services.Configure(configureOptions);
    }

    protected void Configure<TOptions>(IConfiguration configuration) where TOptions : class
    {
        Services.Configure<TOptions>(configuration);
    }
}

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public class DependsOnAttribute(params Type[] dependedTypes) : Attribute
{
    public Type[] DependedTypes { get; } = dependedTypes;
}

public class ServiceConfigurationContext(IServiceCollection services)
{
    public IServiceCollection Services { get; } = services;
}

public class ApplicationInitializationContext(IServiceProvider serviceProvider)
{
    public IServiceProvider ServiceProvider { get; } = serviceProvider;
}

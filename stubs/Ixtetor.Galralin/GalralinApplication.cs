// Stand-in for the Ixtetor.Galralin framework: the starter that loads the modules and builds the services.
using System.Reflection;
using Ixtetor.Galralin.DependencyInjection;
using Ixtetor.Galralin.Modularity;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Ixtetor.Galralin;

public static class GalralinApplication
{
    public static async Task<IServiceProvider> StartAsync<TStartupModule>(IConfiguration configuration, Action<IServiceCollection> configure = null)
        where TStartupModule : GalralinModule
    {
        var modules = new List<GalralinModule>();
        AddModule(typeof(TStartupModule), modules);

        var services = new ServiceCollection();
        services.AddSingleton(configuration);
        services.AddLogging();
        services.AddOptions();
        services.AddDistributedMemoryCache();
        services.AddSingleton(typeof(Caching.IDistributedCache<>), typeof(Caching.DistributedCache<>));
        configure?.Invoke(services);

        foreach (var assembly in modules.Select(m => m.GetType().Assembly).Prepend(typeof(GalralinApplication).Assembly).Distinct())
        {
            AddTransientDependencies(services, assembly);
        }

        var context = new ServiceConfigurationContext(services);
        foreach (var module in modules)
        {
            module.Services = services;
            module.ConfigureServices(context);
        }

        var serviceProvider = services.BuildServiceProvider();
        foreach (var module in modules)
        {
            await module.OnApplicationInitializationAsync(new ApplicationInitializationContext(serviceProvider));
        }

        return serviceProvider;
    }

    private static void AddModule(Type moduleType, List<GalralinModule> modules)
    {
        if (modules.Any(m => m.GetType() == moduleType))
        {
            return;
        }

        foreach (var dependency in moduleType.GetCustomAttributes<DependsOnAttribute>().SelectMany(a => a.DependedTypes))
        {
            AddModule(dependency, modules);
        }

        modules.Add((GalralinModule)Activator.CreateInstance(moduleType));
    }

    private static void AddTransientDependencies(IServiceCollection services, Assembly assembly)
    {
        var types = assembly.GetTypes().Where(t =>
            t is { IsClass: true, IsAbstract: false, IsGenericTypeDefinition: false } &&
            typeof(ITransientDependency).IsAssignableFrom(t));

        foreach (var type in types)
        {
            var tryRegister = type.GetCustomAttribute<DependencyAttribute>()?.TryRegister == true;
            foreach (var serviceType in type.GetInterfaces().Where(i => i != typeof(ITransientDependency)).Prepend(type))
            {
                var descriptor = ServiceDescriptor.Transient(serviceType, sp => Create(sp, type));
                if (tryRegister)
                {
                    services.TryAdd(descriptor);
                }
                else
                {
                    services.Add(descriptor);
                }
            }
        }
    }

    private static object Create(IServiceProvider serviceProvider, Type type)
    {
        var instance = ActivatorUtilities.CreateInstance(serviceProvider, type);
        foreach (var property in type.GetProperties().Where(p => p.PropertyType == typeof(IGalralinLazyServiceProvider) && p.CanWrite))
        {
            property.SetValue(instance, serviceProvider.GetRequiredService<IGalralinLazyServiceProvider>());
        }

        return instance;
    }
}

// Stand-in for the Ixtetor.Galralin framework: conventional registration and the lazy service provider.
using Microsoft.Extensions.DependencyInjection;

namespace Ixtetor.Galralin.DependencyInjection;

public interface ITransientDependency
{
}

[AttributeUsage(AttributeTargets.Class)]
public class DependencyAttribute : Attribute
{
    public bool TryRegister { get; set; }
}

public interface IGalralinLazyServiceProvider
{
    T LazyGetRequiredService<T>();
}

public class GalralinLazyServiceProvider(IServiceProvider serviceProvider) : IGalralinLazyServiceProvider, ITransientDependency
{
    private readonly Dictionary<Type, object> _services = new();

    public T LazyGetRequiredService<T>()
    {
        if (!_services.TryGetValue(typeof(T), out var service))
        {
            _services[typeof(T)] = service = serviceProvider.GetRequiredService<T>();
        }

        return (T)service;
    }
}

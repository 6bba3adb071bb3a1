// Stand-in for the Ixtetor.Galralin framework: the identity device module, with its devices kept in memory.
using Ixtetor.Galralin.IdentityDevice.Devices;
using Ixtetor.Galralin.Modularity;
using Microsoft.Extensions.DependencyInjection;

namespace Ixtetor.Galralin.IdentityDevice;

public class IdentityDeviceDomainModule : GalralinModule
{
    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        context.Services.AddSingleton<IDeviceRepository, InMemoryDeviceRepository>();
    }
}

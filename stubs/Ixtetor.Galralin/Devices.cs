// Stand-in for the Ixtetor.Galralin framework: the devices of the identity device module.
using Ixtetor.Galralin.DependencyInjection;
using Ixtetor.Galralin.EventBus.Distributed;

namespace Ixtetor.Galralin.IdentityDevice.Devices;

public class Device
{
    public Guid UserId { get; set; }
    public string ApnToken { get; set; }
    public bool IsActive { get; set; }
}

public class DeviceTokensShouldDeleteEto
{
    public List<string> Tokens { get; set; } = new();
}

public interface IDeviceRepository
{
    Task<List<Device>> GetListActiveByUsersAsync(IEnumerable<Guid> userIds, CancellationToken cancellationToken = default);

    Task InsertAsync(Device device);

    Task DeleteAsync(Func<Device, bool> predicate);
}

public class InMemoryDeviceRepository : IDeviceRepository
{
    private readonly List<Device> _devices = new();

    public Task<List<Device>> GetListActiveByUsersAsync(IEnumerable<Guid> userIds, CancellationToken cancellationToken = default)
    {
        return Task.FromResult(_devices.Where(d => d.IsActive && userIds.Contains(d.UserId)).ToList());
    }

    public Task InsertAsync(Device device)
    {
        _devices.Add(device);
        return Task.CompletedTask;
    }

    public Task DeleteAsync(Func<Device, bool> predicate)
    {
        _devices.RemoveAll(d => predicate(d));
        return Task.CompletedTask;
    }
}

public class DeviceTokensShouldDeleteHandler(IDeviceRepository deviceRepository)
    : IDistributedEventHandler<DeviceTokensShouldDeleteEto>, ITransientDependency
{
    public Task HandleEventAsync(DeviceTokensShouldDeleteEto eventData)
    {
        return deviceRepository.DeleteAsync(d => eventData.Tokens.Contains(d.ApnToken));
    }
}

/*
 * Collects push registration tokens for a set of users by reading their active devices from the
 * device repository, skipping devices whose ApnToken is null, empty or whitespace.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ixtetor.Galralin.DependencyInjection;
using Ixtetor.Galralin.IdentityDevice.Devices;

namespace EvreVex.Galralin.Notifications.Fcm;

[Dependency(TryRegister = true)]
public class DefaultFcmUserDeviceTokenStore : IFcmUserDeviceTokenStore, ITransientDependency
{
    protected IDeviceRepository DeviceRepository { get; }

    public DefaultFcmUserDeviceTokenStore(IDeviceRepository deviceRepository)
    {
        DeviceRepository = deviceRepository;
    }

    public async Task<List<string>> GetBindRegistrationTokensAsync(IEnumerable<Guid> userIds,
        CancellationToken cancellationToken = default)
    {
        var devices = await DeviceRepository.GetListActiveByUsersAsync(userIds, cancellationToken);
        // Tokens are taken from ApnToken; duplicates across devices are kept.
        return devices.Where(x => !string.IsNullOrWhiteSpace(x.ApnToken)).Select(x => x.ApnToken).ToList();
    }
}

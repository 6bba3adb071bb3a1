/*
 * Looks up the FCM registration tokens bound to the given users.
 */
namespace EvreVex.Galralin.Notifications.Fcm;

public interface IFcmUserDeviceTokenStore
{
    Task<List<string>> GetBindRegistrationTokensAsync(IEnumerable<Guid> userIds, CancellationToken cancellationToken = default);
}

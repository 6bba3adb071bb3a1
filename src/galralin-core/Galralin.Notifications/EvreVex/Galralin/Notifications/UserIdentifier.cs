namespace EvreVex.Galralin.Notifications;

public class UserIdentifier
{
    public Guid UserId { get; set; }
}

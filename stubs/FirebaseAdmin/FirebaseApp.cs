// Stand-in for the Firebase Admin SDK (package FirebaseAdmin), which no registry here serves.
using FirebaseAdmin.Messaging;
using Google.Apis.Auth.OAuth2;

namespace FirebaseAdmin;

public class AppOptions
{
    public GoogleCredential Credential { get; set; }
}

public sealed class FirebaseApp
{
    /// <summary>Creates the default app; its messaging becomes FirebaseMessaging.DefaultInstance.</summary>
    public static FirebaseApp Create(AppOptions options)
    {
        FirebaseMessaging.DefaultInstance = new FirebaseMessaging();
        return new FirebaseApp();
    }
}

public enum ErrorCode
{
    InvalidArgument,
    NotFound,
}

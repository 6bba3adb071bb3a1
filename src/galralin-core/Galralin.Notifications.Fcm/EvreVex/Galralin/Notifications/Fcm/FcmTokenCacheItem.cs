/*
 * Holds the cached record of a failed token and builds its cache key.
 */
using System;

namespace EvreVex.Galralin.Notifications.Fcm;

public class FcmTokenCacheItem
{
    public String Token { get; set; }
    public bool CanReceive { get; set; }
    public string Error { get; set; }

    /// <summary>
    /// The key is a fixed prefix plus the token passed through ToMd5, so it shares a namespace with
    /// other entries under that prefix.
    /// </summary>
    public static string GetCacheKey(string token) => "fcm:invalid-tokens:" + token.ToMd5();
}

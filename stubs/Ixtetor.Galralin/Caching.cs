// Stand-in for the Ixtetor.Galralin framework: a typed distributed cache over Microsoft's IDistributedCache, items kept as JSON.
using System.Text.Json;
using Microsoft.Extensions.Caching.Distributed;

namespace Ixtetor.Galralin.Caching;

public interface IDistributedCache<TCacheItem> where TCacheItem : class
{
    Task<TCacheItem> GetAsync(string key);

    Task SetAsync(string key, TCacheItem item, DistributedCacheEntryOptions options);
}

public class DistributedCache<TCacheItem>(IDistributedCache cache) : IDistributedCache<TCacheItem> where TCacheItem : class
{
    public async Task<TCacheItem> GetAsync(string key)
    {
        var json = await cache.GetStringAsync(key);
        return json == null ? null : JsonSerializer.Deserialize<TCacheItem>(json);
    }

    public Task SetAsync(string key, TCacheItem item, DistributedCacheEntryOptions options)
    {
        return cache.SetStringAsync(key, JsonSerializer.Serialize(item), options);
    }
}

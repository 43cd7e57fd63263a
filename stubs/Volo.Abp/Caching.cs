// Stand-in for ABP's typed distributed cache (Volo.Abp.Caching), written from its callers: items
// are stored as JSON in Microsoft's IDistributedCache under their type's name and the key.
using System.Text.Json;
using Microsoft.Extensions.Caching.Distributed;

namespace Volo.Abp.Caching;

public interface IDistributedCache<TCacheItem> where TCacheItem : class
{
    Task<TCacheItem?> GetOrAddAsync(string key, Func<Task<TCacheItem>> factory);
    Task RemoveAsync(string key);
}

public class DistributedCache<TCacheItem>(IDistributedCache cache) : IDistributedCache<TCacheItem> where TCacheItem : class
{
    private static string Normalize(string key) => typeof(TCacheItem).FullName + ":" + key;

    public async Task<TCacheItem?> GetOrAddAsync(string key, Func<Task<TCacheItem>> factory)
    {
        var bytes = await cache.GetAsync(Normalize(key));
        if (bytes != null) return JsonSerializer.Deserialize<TCacheItem>(bytes);
        var item = await factory();
        await cache.SetAsync(Normalize(key), JsonSerializer.SerializeToUtf8Bytes(item), new DistributedCacheEntryOptions());
        return item;
    }

    public Task RemoveAsync(string key) => cache.RemoveAsync(Normalize(key));
}

/*
 * Implements ICacheService on the in-process IMemoryCache. Plain string entries are stored with an
 * expiry. Named hashes are kept as concurrent dictionaries inside the same cache under keys
 * prefixed "hash:". Every method finishes synchronously and returns a task that is already
 * complete.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Caching.Memory;

namespace Landedex.Services
{
    public class CacheService : ICacheService
    {
        private readonly IMemoryCache cache;

        public CacheService(IMemoryCache cache)
        {
            this.cache = cache;
        }

        public Task<string> GetStringAsync(string key)
        {
            // A missing key, or an entry that holds a value of some other type, gives null.
            return Task.FromResult(cache.TryGetValue(key, out string value) ? value : null);
        }

        public Task AddAsync(string key, string value, TimeSpan expiresIn)
        {
            // The expiry is counted from the moment of the call.
            cache.Set(key, value, expiresIn);
            return Task.CompletedTask;
        }

        public Task RemoveAsync(string key)
        {
            cache.Remove(key);
            return Task.CompletedTask;
        }

        public Task HashAddAsync(string hashKey, string key, string value)
        {
            // Writing a field that already exists overwrites its value.
            Hash(hashKey)[key] = value;
            return Task.CompletedTask;
        }

        public Task<IList<string>> HashKeysAsync(string hashKey)
        {
            return Task.FromResult<IList<string>>(Hash(hashKey).Keys.ToList());
        }

        private ConcurrentDictionary<string, string> Hash(string hashKey)
        {
            // A hash is created empty on first use and is stored without any expiry options, so it
            // lives as long as the cache keeps it.
            return cache.GetOrCreate("hash:" + hashKey, _ => new ConcurrentDictionary<string, string>());
        }
    }
}

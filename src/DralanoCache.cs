/*
 * Wraps one process-wide LazyCache store behind IDralanoCache, passing adds, reads, removals and
 * get-or-add calls straight to it. Adds without a policy get a 14-day sliding expiration. Clearing
 * lists the live entries by reflecting into the underlying MemoryCache, then removes each key,
 * either every key or only those starting with a prefix. Two static factories build policies that
 * keep entries until removed, and one of them also disposes evicted values.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using LazyCache;
using Microsoft.Extensions.Caching.Memory;


namespace AppService.Caching.InMemory
{
    public class DralanoCache : IDralanoCache
    {
        /// <summary>
        /// Static, so every DralanoCache instance reads and writes the same underlying store.
        /// </summary>
        private static readonly IAppCache Cache = new CachingService();
        private readonly MemoryCacheEntryOptions _defaultCacheItemPolicy;

        public DralanoCache()
        {
            // An entry stays while it is read at least once every 14 days and expires after 14
            // days without a read.
            _defaultCacheItemPolicy = new MemoryCacheEntryOptions { SlidingExpiration = TimeSpan.FromDays(14) };
        }

        public void Clear()
        {
            foreach (var entry in Cache.GetEntries())
            {
                Cache.Remove(entry.Key);
            }
        }

        public void Clear(string prefix)
        {
            // Keys are matched with StartsWith, so the prefix "user:" removes "user:1" and
            // "user:42" but not "admin:user:1".
            IEnumerable<KeyValuePair<string, ICacheEntry>> matching = Cache.GetEntries().Where(cacheItem => cacheItem.Key.StartsWith(prefix));

            foreach (var entry in matching)
            {
                Cache.Remove(entry.Key);
            }
        }

        public void Remove(string id)
        {
            Cache.Remove(id);
        }

        public void Add(string id, object item, MemoryCacheEntryOptions policy)
        {
            Cache.Add(id, item, policy);
        }

        public void Add(string id, object item)
        {
            Cache.Add(id, item, _defaultCacheItemPolicy);
        }

        public T Get<T>(string id)
        {
            return Cache.Get<T>(id);
        }

        public Task<T> GetAsync<T>(string id)
        {
            return Cache.GetAsync<T>(id);
        }

        public Task<T> GetOrAddAsync<T>(string id, Func<ICacheEntry, Task<T>> addItemFactory)
        {
            return Cache.GetOrAddAsync(id, addItemFactory);
        }

        public Task<T> GetOrAddAsync<T>(string id, Func<ICacheEntry, Task<T>> addItemFactory, MemoryCacheEntryOptions policy)
        {
            return Cache.GetOrAddAsync(id, addItemFactory, policy);
        }

        public static MemoryCacheEntryOptions GetForeverCachePolicy()
        {
            // NeverRemove keeps the entry through memory-pressure compaction, but it still leaves
            // on Remove or Clear.
            return new LazyCacheEntryOptions().SetPriority(CacheItemPriority.NeverRemove);
        }

        public static MemoryCacheEntryOptions GetForeverDisposableCachePolicy()
        {
            // On any eviction, including Remove and Clear, an IDisposable value is disposed, so
            // callers must not keep using a value after its key is removed.
            return new LazyCacheEntryOptions().SetPriority(CacheItemPriority.NeverRemove).RegisterPostEvictionCallback(
                (keyEvicted, value, reason, state) =>
                {
                    if (value is IDisposable disposable)
                        disposable.Dispose();
                });
        }
    }

    internal static class MemoryCacheExtensions
    {
        /// <summary>
        /// These lookups reach private fields of LazyCache's provider and of MemoryCache, so they
        /// depend on those libraries' internal layouts.
        /// </summary>
        private static FieldInfo cacheField = typeof(LazyCache.Providers.MemoryCacheProvider).GetField("cache", BindingFlags.NonPublic | BindingFlags.Instance);
        private static FieldInfo _coherentStateField = typeof(MemoryCache).GetField("_coherentState", BindingFlags.NonPublic | BindingFlags.Instance);
        private static FieldInfo _entriesField = _coherentStateField.FieldType.GetField("_entries", BindingFlags.NonPublic | BindingFlags.Instance);

        internal static IEnumerable<KeyValuePair<string, ICacheEntry>> GetEntries(this IAppCache appCache)
        {
            return ((IMemoryCache)cacheField.GetValue(appCache.CacheProvider)).GetEntries<string>();
        }

        internal static IEnumerable<KeyValuePair<TKey, ICacheEntry>> GetEntries<TKey>(this IMemoryCache memoryCache)
        {
            var coherentState = _coherentStateField.GetValue(memoryCache);

            // Each stored item's Key and Value are read by reflection, which turns the private
            // entries dictionary into typed pairs. The casts to TKey and ICacheEntry happen at
            // runtime.
            return ((IDictionary)_entriesField.GetValue(coherentState)).Cast<dynamic>().Select(x => new KeyValuePair<TKey, ICacheEntry>(x.GetType().GetProperty("Key").GetValue(x), x.GetType().GetProperty("Value").GetValue(x)));
        }
    }
}

/*
 * Contract for the in-memory cache: adding with a default or given policy, typed reads, removing
 * one key, every key or a key prefix, and asynchronous get-or-add through a factory.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Caching.Memory;

namespace AppService.Caching.InMemory
{
    public interface IDralanoCache
    {
        void Remove(string id);
        void Add(string id, object item);
        void Add(string id, object item, MemoryCacheEntryOptions policy);
        T Get<T>(string id);
        void Clear();
        void Clear(string prefix);
        Task<T> GetOrAddAsync<T>(string id, Func<ICacheEntry, Task<T>> addItemFactory);
        Task<T> GetOrAddAsync<T>(string id, Func<ICacheEntry, Task<T>> addItemFactory, MemoryCacheEntryOptions policy);
    }
}

/*
 * Extension methods that make a cache entry already expired by attaching an expiration token whose
 * source is cancelled before the entry is stored.
 */
using System.Threading;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Primitives;

namespace AppService.Caching.InMemory
{
    public static class CacheEntryExtensions
    {
        public static void ExpireImmediately(this ICacheEntry entry)
        {
            var cancellationTokenSource = new CancellationTokenSource();
            cancellationTokenSource.Cancel();
            entry.AddExpirationToken(new CancellationChangeToken(cancellationTokenSource.Token));
        }

        /// <summary>
        /// Lets a get-or-add factory expire its own entry and return its value in one expression,
        /// so the caller still gets the value.
        /// </summary>
        public static T ExpireImmediately<T>(this ICacheEntry entry, T returnValue)
        {
            entry.ExpireImmediately();
            return returnValue;
        }
    }
}

/*
 * Exercises DralanoCache through xUnit facts covering typed get, removal, full and prefix
 * clearing, async get-or-add, expiry policies and argument checks. Every fact works against one
 * store that the tests expect all instances to share, so the constructor empties it first. Timing
 * and disposal checks wait on real delays or events, and a private helper signals when the cache
 * disposes an evicted value.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Caching.Memory;
using Xunit;

namespace AppService.Caching.InMemory.Tests
{
    // One class: the store is static and shared, so these tests must not run in parallel.
    public class DralanoCacheTests
    {
        private readonly DralanoCache _cache = new DralanoCache();

        /// <summary>
        /// xUnit builds a new instance for each fact, so clearing here wipes whatever an earlier
        /// fact left in the shared store.
        /// </summary>
        public DralanoCacheTests()
        {
            _cache.Clear();
        }

        [Fact]
        public void Add_then_Get_returns_the_typed_item()
        {
            _cache.Add("a", 42);

            Assert.Equal(42, _cache.Get<int>("a"));
            Assert.Null(_cache.Get<string>("missing"));
        }

        [Fact]
        public async Task Add_with_policy_honours_its_expiry()
        {
            _cache.Add("a", "x", new MemoryCacheEntryOptions { AbsoluteExpirationRelativeToNow = TimeSpan.FromMilliseconds(200) });
            Assert.Equal("x", _cache.Get<string>("a"));

            // Waiting twice the 200 ms lifetime leaves a margin; a shorter delay could still find
            // the item present.
            await Task.Delay(400);
            Assert.Null(_cache.Get<string>("a"));
        }

        [Fact]
        public void Remove_removes_that_item_only()
        {
            _cache.Add("a", "x");
            _cache.Add("b", "y");

            _cache.Remove("a");

            Assert.Null(_cache.Get<string>("a"));
            Assert.Equal("y", _cache.Get<string>("b"));
        }

        [Fact]
        public void Clear_removes_every_entry()
        {
            _cache.Add("a", "x");
            _cache.Add("b", "y");

            _cache.Clear();

            Assert.Null(_cache.Get<string>("a"));
            Assert.Null(_cache.Get<string>("b"));
        }

        [Fact]
        public void Clear_with_prefix_keeps_other_keys()
        {
            _cache.Add("user:1", "x");
            _cache.Add("user:2", "y");
            _cache.Add("order:1", "z");

            _cache.Clear("user:");

            Assert.Null(_cache.Get<string>("user:1"));
            Assert.Null(_cache.Get<string>("user:2"));
            Assert.Equal("z", _cache.Get<string>("order:1"));
        }

        [Fact]
        public async Task GetAsync_returns_the_stored_item()
        {
            _cache.Add("a", "x");

            Assert.Equal("x", await _cache.GetAsync<string>("a"));
        }

        [Fact]
        public async Task GetOrAddAsync_runs_the_factory_once()
        {
            var runs = 0;
            // Each run of the factory bumps the counter, so the returned number shows how many
            // times the cache called it.
            Func<ICacheEntry, Task<int>> factory = entry => Task.FromResult(++runs);
            var policy = new MemoryCacheEntryOptions { SlidingExpiration = TimeSpan.FromMinutes(1) };

            // Trace: the first call for "a" runs the factory and caches 1, and the second returns
            // that cached 1. The first call for "b" runs it again and caches 2, and the repeat
            // returns 2.
            Assert.Equal(1, await _cache.GetOrAddAsync("a", factory));
            Assert.Equal(1, await _cache.GetOrAddAsync("a", factory));
            Assert.Equal(2, await _cache.GetOrAddAsync("b", factory, policy));
            Assert.Equal(2, await _cache.GetOrAddAsync("b", factory, policy));
        }

        [Fact]
        public void Forever_policy_keeps_the_item_until_removed()
        {
            _cache.Add("a", "x", DralanoCache.GetForeverCachePolicy());
            Assert.Equal("x", _cache.Get<string>("a"));

            _cache.Remove("a");
            Assert.Null(_cache.Get<string>("a"));
        }

        [Fact]
        public void Forever_disposable_policy_disposes_evicted_values()
        {
            var removed = new Disposable();
            var cleared = new Disposable();
            _cache.Add("a", removed, DralanoCache.GetForeverDisposableCachePolicy());
            _cache.Add("b", cleared, DralanoCache.GetForeverDisposableCachePolicy());
            // The plain string shows that the disposable policy also accepts a value that is not
            // IDisposable, and Clear must still remove it.
            _cache.Add("c", "plain", DralanoCache.GetForeverDisposableCachePolicy());

            _cache.Remove("a");
            // MemoryCache eviction callbacks may run on another thread, so the test waits up to
            // five seconds for the signal instead of checking at once.
            Assert.True(removed.Disposed.Wait(TimeSpan.FromSeconds(5)));
            Assert.False(cleared.Disposed.IsSet);

            _cache.Clear();
            Assert.True(cleared.Disposed.Wait(TimeSpan.FromSeconds(5)));
            Assert.Null(_cache.Get<string>("c"));
        }

        [Fact]
        public async Task ExpireImmediately_returns_the_value_without_caching_it()
        {
            var runs = 0;

            // Trace: ExpireImmediately either wraps the returned value or is called before
            // returning. Both ways the value comes back (1, then 2) but is not kept, so the third
            // call runs the factory again and yields 3.
            Assert.Equal(1, await _cache.GetOrAddAsync("a", entry => Task.FromResult(entry.ExpireImmediately(++runs))));
            Assert.Equal(2, await _cache.GetOrAddAsync("a", entry =>
            {
                entry.ExpireImmediately();
                return Task.FromResult(++runs);
            }));
            Assert.Equal(3, await _cache.GetOrAddAsync("a", entry => Task.FromResult(++runs)));
        }

        [Fact]
        public void Instances_share_one_store()
        {
            // The read on the next line finds the item only if the two separate instances reach
            // the same store.
            new DralanoCache().Add("a", "x");

            Assert.Equal("x", new DralanoCache().Get<string>("a"));
        }

        [Fact]
        public void Rejects_null_or_blank_ids_and_null_items()
        {
            // Null ids throw ArgumentNullException, while whitespace-only ids throw
            // ArgumentOutOfRangeException.
            Assert.Throws<ArgumentNullException>(() => _cache.Add(null, "x"));
            Assert.Throws<ArgumentOutOfRangeException>(() => _cache.Add(" ", "x"));
            Assert.Throws<ArgumentNullException>(() => _cache.Add("a", null));
        }

        private sealed class Disposable : IDisposable
        {
            /// <summary>
            /// Dispose sets this event, so tests can block until eviction has disposed the value.
            /// </summary>
            public readonly ManualResetEventSlim Disposed = new ManualResetEventSlim();

            public void Dispose()
            {
                Disposed.Set();
            }
        }
    }
}

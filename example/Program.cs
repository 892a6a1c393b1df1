/*
 * Demonstrates DralanoCache in a console run. Four entries are added and printed, and a prefix
 * clear drops only the user keys. Get-or-add is called twice to show that its factory runs once,
 * and a value marked to expire immediately is returned but not kept. The run ends with one removal
 * and a full clear.
 */
using System;
using System.Threading.Tasks;
using AppService.Caching.InMemory;
using Microsoft.Extensions.Caching.Memory;

var cache = new DralanoCache();

void Show(string label)
{
    Console.WriteLine(label);
    foreach (var id in new[] { "user:1", "user:2", "order:1", "order:2" })
    {
        Console.WriteLine($"  {id} -> {cache.Get<string>(id) ?? "(none)"}");
    }
}

cache.Add("user:1", "Ada");
cache.Add("user:2", "Grace");
cache.Add("order:1", "3 books");
cache.Add("order:2", "1 lamp");
Show("After Add:");

cache.Clear("user:");
Show("After Clear(\"user:\"):");

var runs = 0;
Func<ICacheEntry, Task<string>> buildReport = entry => Task.FromResult($"report #{++runs}");
Console.WriteLine($"GetOrAddAsync(\"report\") -> {await cache.GetOrAddAsync("report", buildReport)}");
Console.WriteLine($"GetOrAddAsync(\"report\") -> {await cache.GetOrAddAsync("report", buildReport)} (factory ran {runs} time)");

// The call still returns the value, but the Get on the next line finds nothing because the entry
// expires at once.
var now = await cache.GetOrAddAsync("now", entry => Task.FromResult(entry.ExpireImmediately(DateTime.Now.ToString("O"))));
Console.WriteLine($"ExpireImmediately: returned {now}, cached -> {cache.Get<string>("now") ?? "(none)"}");

cache.Remove("order:1");
Show("After Remove(\"order:1\"):");

cache.Clear();
Show("After Clear():");
Console.WriteLine($"  report -> {cache.Get<string>("report") ?? "(none)"}");

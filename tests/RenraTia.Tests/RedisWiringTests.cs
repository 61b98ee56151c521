/*
 * Job 4: what RenraTiaRedisModule registers with Redis on, and its fallback with Redis off.
 */
using Medallion.Threading;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.DependencyInjection;
using RenraTia.AspNetCore;
using StackExchange.Redis;
using Volo.Abp.DistributedLocking;

namespace RenraTia.Tests;

/// <summary>
/// Checks through the shared host that the cache, the data protection keys and the distributed
/// locks all write to the real Redis. A host started with Redis:IsEnabled false should fall back to
/// the local lock and register no multiplexer. It should still serve the heartbeat and brand
/// resolvers.
/// </summary>
public class RedisWiringTests
{
    private readonly ExampleHost host = ExampleHost.Shared;

    [Fact]
    public async Task Redis_on_backs_the_cache_the_data_protection_keys_and_the_locks()
    {
        var name = $"wiring-{Guid.NewGuid():N}";
        await host.Services.GetRequiredService<IDistributedCache>().SetStringAsync(name, "cached");
        // The Redis cache stores an entry as a hash with a "data" field, under the "RenraTia:"
        // instance prefix.
        Assert.Equal("cached", (string?)await host.Redis.HashGetAsync("RenraTia:" + name, "data"));

        // The key list is emptied and a new host is started, so entries appear only if that host
        // creates and stores a key when it first protects data.
        await host.Redis.KeyDeleteAsync("RenraTia-Protection-Keys");
        using (var fresh = new ExampleHost())
        {
            fresh.Services.GetRequiredService<IDataProtectionProvider>().CreateProtector("test").Protect("payload");
        }
        Assert.True(await host.Redis.ListLengthAsync("RenraTia-Protection-Keys") > 0);

        // While held, the lock exists in Redis under its own name, and releasing it deletes the
        // key.
        await using (await host.Services.GetRequiredService<IDistributedLockProvider>().AcquireLockAsync(name))
        {
            Assert.True(await host.Redis.KeyExistsAsync(name));
        }
        Assert.False(await host.Redis.KeyExistsAsync(name));
    }

    [Fact]
    public async Task Redis_off_falls_back_to_the_local_lock_and_keeps_the_resolvers()
    {
        using var off = new ExampleHost(("Redis:IsEnabled", "false"));

        Assert.IsType<LocalAbpDistributedLock>(off.Services.GetRequiredService<IAbpDistributedLock>());
        Assert.Null(off.Services.GetService<IConnectionMultiplexer>());
        Assert.IsType<RedisSessionActivityHeartbeat>(off.Services.GetRequiredService<IActivityHeartbeat>());
        // Even with Redis off, the brand map still turns the tenant name north into North Academy.
        var brand = await off.SendAsync("/brand", ExampleHost.SignedIn(Guid.NewGuid(), tenant: Guid.NewGuid(), tenantName: "north"));
        Assert.Equal("North Academy", await brand.Content.ReadAsStringAsync());
    }
}

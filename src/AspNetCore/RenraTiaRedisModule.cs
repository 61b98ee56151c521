/*
 * Wires Redis into the host at startup, or falls back to in-process locking when Redis is off.
 * ConfigureServices always registers the session heartbeat and the tenant brand resolver, then
 * checks Redis:IsEnabled and Redis:Configuration. With Redis enabled, one connection multiplexer,
 * created on first use, backs the distributed lock provider and the DataProtection key repository.
 * The distributed cache is a RedisCache built from the same connection string and InstanceName
 * prefix. The brand resolver fetches the multiplexer on demand, so it works in both modes.
 */
using RenraTia.Branding;
using Medallion.Threading;
using Medallion.Threading.Redis;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.DataProtection.KeyManagement;
using Microsoft.AspNetCore.DataProtection.Repositories;
using Microsoft.AspNetCore.DataProtection.StackExchangeRedis;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Caching.StackExchangeRedis;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using StackExchange.Redis;
using Volo.Abp.DistributedLocking;
using Volo.Abp.Modularity;

namespace RenraTia.AspNetCore;

/// <summary>
/// Redis 接入模块：启用时分布式缓存、分布式锁、DataProtection 密钥共用一条 Redis 多路复用连接；
/// 未启用时降级为进程内锁（仅适用于单实例）。
/// </summary>
[DependsOn(typeof(AbpDistributedLockingModule))]
public class RenraTiaRedisModule : AbpModule
{
    /// <summary>DataProtection 密钥在 Redis 中的键名。</summary>
    private const string DataProtectionKeyName = "RenraTia-Protection-Keys";

    /// <summary>DataProtection 应用名（Cookie 密钥加密隔离）：各实例必须一致才能互认。</summary>
    private const string DataProtectionApplicationName = "RenraTia";

    /// <summary>
    /// 默认键前缀：未配置 Redis:InstanceName 时使用。
    /// </summary>
    private const string DefaultInstanceName = "RenraTia:";

    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        var services = context.Services;
        var configuration = services.GetConfiguration();

        // Nullable, so an absent setting differs from an explicit false. Only false or a blank
        // connection string disables Redis; a missing flag with a connection string enables it.
        bool? isRedisEnabled = configuration.GetValue<bool?>("Redis:IsEnabled");
        var redisConfiguration = configuration["Redis:Configuration"];
        // A blank or missing InstanceName falls back to the default prefix.
        var instanceName = string.IsNullOrWhiteSpace(configuration["Redis:InstanceName"]) ? DefaultInstanceName : configuration["Redis:InstanceName"];

        //本模块常驻：会话活动心跳、租户品牌解析
        services.AddSingleton<IActivityHeartbeat, RedisSessionActivityHeartbeat>();
        services.AddTransient<ITenantBrandResolver, RedisTenantBrandResolver>();

        //显式关闭/未配置：优雅降级
        if (isRedisEnabled == false || string.IsNullOrWhiteSpace(redisConfiguration))
        {
            var reason = isRedisEnabled == false ? "Redis:IsEnabled = false" : "Redis:Configuration 为空";
            // Replace swaps any existing IAbpDistributedLock registration for the in-process lock.
            services.Replace(ServiceDescriptor.Singleton<IAbpDistributedLock, LocalAbpDistributedLock>());
            services.GetInitLogger<RenraTiaRedisModule>().LogWarning(
                "Redis 未启用（{Reason}），降级为进程内缓存与锁（DataProtection 密钥仍写本地文件）。该模式只适用于单实例；多实例部署前必须配置 Redis:IsEnabled=true 且填写 Redis:Configuration。",
                reason);
            // Returning here leaves the cache and DataProtection registrations as they were.
            return;
        }

        // 启用 Redis：多路复用连接作为单例，缓存/锁/DataProtection 共用同一连接
        services.AddSingleton<IConnectionMultiplexer>(_ =>
        {
            var options = ConfigurationOptions.Parse(redisConfiguration);
            options.AbortOnConnectFail = false; // 连接失败时不中止，后台自动重连
            // The factory runs on the first resolution of the singleton rather than at startup.
            return ConnectionMultiplexer.Connect(options);
        });

        /* 分布式缓存：键前缀取 InstanceName。*/
        services.AddStackExchangeRedisCache(options =>
        {
            options.Configuration = redisConfiguration;
            options.InstanceName = instanceName;
        });
        // AddStackExchangeRedisCache supplies the options. Removing every earlier
        // IDistributedCache and adding RedisCache leaves exactly one registration, which reads
        // those options.
        services.RemoveAll<IDistributedCache>();
        services.AddSingleton<IDistributedCache, RedisCache>();

        /* 分布式锁：基于共享多路复用连接的默认数据库。*/
        services.AddSingleton<IDistributedLockProvider>(sp => new RedisDistributedSynchronizationProvider(
            sp.GetRequiredService<IConnectionMultiplexer>().GetDatabase()));

        /* DataProtection：密钥存放于 Redis，多实例共享同一密钥集。
         *   - ApplicationName 参与 DataProtection 载荷加密隔离，各实例一致才能互认 Cookie。
         *   - 密钥存放在键 DataProtectionKeyName 下。*/
        services.AddDataProtection().SetApplicationName(DataProtectionApplicationName);
        // The repository takes a database factory, so the database is fetched from the shared
        // multiplexer on each key read or write.
        services.AddOptions<KeyManagementOptions>().Configure<IConnectionMultiplexer>((options, multiplexer) =>
            options.XmlRepository = new RedisXmlRepository(() => multiplexer.GetDatabase(), DataProtectionKeyName));

        services.GetInitLogger<RenraTiaRedisModule>().LogInformation(
            "Redis 已启用（InstanceName = {InstanceName}）：分布式缓存、分布式锁、DataProtection 密钥均已切换到 Redis。",
            instanceName);
    }
}

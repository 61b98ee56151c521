/*
 * Produces a tenant's brand display name, preferring a value cached in Redis and otherwise falling
 * back to configured mappings and the tenant name. Resolve gathers three inputs: the cached brand,
 * the current tenant name, and a brand map loaded once from configuration. It hands them to
 * TenantBrandCacheKey.Resolve to choose the result. The Redis read is bounded by a short wait, and
 * every failure path returns null instead of throwing, so a slow or absent Redis costs at most
 * that wait. The connection and the brand map are each looked up lazily on first use and then
 * reused for the life of the instance.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using RenraTia.Branding;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using StackExchange.Redis;
using Volo.Abp.DependencyInjection;
using Volo.Abp.MultiTenancy;

namespace RenraTia.AspNetCore;

/// <summary>
/// 分布式环境下的租户品牌解析器：真实品牌只缓存在 Redis。
/// 回退链：Redis 品牌缓存(兼容读) → 品牌映射(配置) → 租户名。
/// 由 RenraTiaRedisModule 注册。
/// </summary>
public class RedisTenantBrandResolver : ITenantBrandResolver
{
    /// <summary>读取 Redis 品牌缓存的超时预算：超时立刻走回退链，不冒泡到门户页面渲染。</summary>
    private const int ReadBudgetMilliseconds = 200;
    private readonly IServiceProvider _services;
    private readonly ICurrentTenant _currentTenant;
    private readonly IConfiguration _configuration;
    private readonly ILogger<RedisTenantBrandResolver> _logger;

    /// <summary>
    /// The connection and its flag stay set after the first attempt, so a null multiplexer is never
    /// looked up again for this instance.
    /// </summary>
    private IConnectionMultiplexer? _multiplexer;
    private bool _multiplexerResolved;

    /// <summary>
    /// 品牌映射快照（首次读取时从 Branding:Tenants 配置加载）。
    /// </summary>
    private Dictionary<string, string>? _brandMap;
    private bool _brandMapLoaded;

    public RedisTenantBrandResolver(
        IServiceProvider services,
        ICurrentTenant currentTenant,
        IConfiguration configuration,
        ILogger<RedisTenantBrandResolver> logger)
    {
        _services = services;
        _currentTenant = currentTenant;
        _configuration = configuration;
        _logger = logger;
    }

    /// <summary>
    /// 租户品牌解析：先 Redis 缓存（上限 200ms 等待，失败降级），再交给纯静态入口按固定链生效。
    /// </summary>
    public string Resolve(string defaultBrand)
    {
        var currentTenantName = _currentTenant.Name;
        var brandMap = GetBrandMap();

        // A null from TryReadCachedBrand is a normal input meaning no cached value.
        return TenantBrandCacheKey.Resolve(TryReadCachedBrand(), currentTenantName, defaultBrand, brandMap);
    }

    /// <summary>
    /// 租户品牌缓存兼容读取：一次读取显示名键与品牌键，带 ReadBudgetMilliseconds 上限等待，超时/异常返回 null → 走回退链。
    ///
    /// Redis 不可用或没有当前租户时直接返回 null，交给纯入口走「品牌映射 → 租户名」。
    ///
    /// 超时语义：等待不超过 ReadBudgetMilliseconds 毫秒；未完成的读任务挂一个继续操作观察并丢弃其异常，
    /// 避免出现未观察的任务异常。只有任务成功完成才读取 Result。
    /// </summary>
    /// <returns>品牌显示名；读取失败（Redis 不可用/超时/异常）时为 null。</returns>
    private string? TryReadCachedBrand()
    {
        var id = _currentTenant.Id;
        if (id is null)
            return null;//没找到租户就不用读 redis 了

        var multiplexer = GetMultiplexer();
        // A multiplexer that exists but is currently disconnected also skips the read, so no wait
        // is spent while it reconnects.
        if (multiplexer is null || !multiplexer.IsConnected)
        {
            return null;
        }

        var instanceName = GetInstanceName();
        // Both keys go in one StringGetAsync call, a single round trip. The returned array follows
        // this order, display key first.
        RedisKey[] keys =
        [
            TenantBrandCacheKey.PhysicalBrandDisplayKey(instanceName, id.Value),
            TenantBrandCacheKey.PhysicalBrandKey(instanceName, id.Value)
        ];

        try
        {
            Task<RedisValue[]> readTask = multiplexer.GetDatabase().StringGetAsync(keys);
            // On timeout Wait returns false. If the read faults or is canceled within the budget,
            // Wait throws and the catch below returns null.
            if (readTask.Wait(TimeSpan.FromMilliseconds(ReadBudgetMilliseconds)) && readTask.Status == TaskStatus.RanToCompletion)
            {
                RedisValue[] redisValues = readTask.Result;
                // A missing key yields a RedisValue with no value, which is mapped to null before
                // PickDisplay receives the pair.
                string? displayBrand = redisValues.Length > 0 && redisValues[0].HasValue ? redisValues[0].ToString() : null;//品牌显示名
                string? tenantBrand = redisValues.Length > 1 && redisValues[1].HasValue ? redisValues[1].ToString() : null;
                return TenantBrandCacheKey.PickDisplay(displayBrand, tenantBrand);
            }
            // Reached on timeout: the read keeps running in the background, and Observe makes sure
            // any later failure is observed.
            Observe(readTask);
            return null;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "读取租户 {TenantId} 品牌缓存失败，回退到配置 / 租户名。",id);
            return null;
        }
    }

    private static void Observe<T>(Task<T> task)
    {
        // The continuation runs only when the task faults, not on success or cancellation. Reading
        // Exception marks the fault as observed.
        _ = task.ContinueWith(static t => _ = t.Exception,
            CancellationToken.None, TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
    }

    /// <summary>
    /// 多路复用连接按需解析——不能在构造函数取：Redis 未启用时没有 IConnectionMultiplexer 服务。
    /// 解析失败/未启用视为永久优雅降级，只解析一次、不每次读取重复解析。
    /// </summary>
    private IConnectionMultiplexer? GetMultiplexer()
    {
        if (_multiplexerResolved)
            return _multiplexer;

        // The flag is set before the lookup, so a resolution that throws is also treated as final.
        _multiplexerResolved = true;
        try
        {
            _multiplexer = _services.GetService<IConnectionMultiplexer>();
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "解析 IConnectionMultiplexer 失败，品牌解析降级为配置 / 租户名。");
            _multiplexer = null;
        }

        return _multiplexer;
    }

    private string GetInstanceName()
    {
        var instanceName = _configuration["Redis:InstanceName"];
        // Uses the same configuration key and the same default prefix that RenraTiaRedisModule
        // gives its cache InstanceName.
        return string.IsNullOrEmpty(instanceName) ? "RenraTia:" : instanceName;
    }

    /// <summary>
    /// 品牌映射（租户名 → 品牌），首次调用时从配置节 Branding:Tenants 读取并缓存。
    /// </summary>
    private Dictionary<string, string> GetBrandMap()
    {
        if (_brandMapLoaded)
            return _brandMap!;

        _brandMapLoaded = true;
        // Loaded once even when the section is missing; later configuration changes are not picked
        // up.
        _brandMap = _configuration.GetSection("Branding:Tenants").Get<Dictionary<string, string>>();

        return _brandMap!;
    }
}

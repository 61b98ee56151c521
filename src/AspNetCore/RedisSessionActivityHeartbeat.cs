/*
 * Builds Redis key names and value text for session activity heartbeats, maps a request host to a
 * portal name, and writes two keys per touch. TouchAsync formats the timestamp with
 * SessionActivityKeys and sends both SET commands in one StackExchange.Redis batch. The activity
 * key expires after the configured idle timeout and the last-activity key after seven days. The
 * multiplexer is looked up from the service provider on first use and remembered even when it is
 * absent.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using RenraTia.MultiTenancy;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using StackExchange.Redis;

namespace RenraTia.AspNetCore;

/// <summary>
/// 「会话活动心跳」的键构造与写入格式工具。
/// 键格式：RenraTia:sess-act:{Portal}:{用户键}，
/// 供 <see cref="RedisSessionActivityHeartbeat"/> 与单测复用，避免四处拼字符串。
/// </summary>
public static class SessionActivityKeys
{
    /// <summary>
    /// 会话活动心跳键格式：<c>RenraTia:sess-act:{Portal}:{用户键}</c>。
    /// </summary>
	public const string ActivityKeyFormat = "RenraTia:sess-act:{0}:{1}";

    /// <summary>
    /// 「上一次心跳」键格式：<c>RenraTia:sess-last:{Portal}:{用户键}</c>。
    /// 与活动心跳写入同一时间戳，但 TTL 更长，用于区分「刚刚停止续期」与「从未续期」。
    /// </summary>
	public const string LastActivityKeyFormat = "RenraTia:sess-last:{0}:{1}";

    /// <summary>
    /// 心跳值格式：UTC 时间的往返格式（"o"）。
    /// </summary>
	public const string ValueFormat = "o";

    /// <summary>
    /// 「上一次心跳」键的 TTL（7 天），远大于闲置阈值。
    /// </summary>
	public static readonly TimeSpan LastActivityTtl = TimeSpan.FromDays(7);

    public static string BuildActivityKey(string portal, string userKey)
    {
        // Example: portal Teacher and user key 42 give RenraTia:sess-act:Teacher:42. The invariant
        // culture keeps the formatting independent of the thread culture.
        return string.Format(CultureInfo.InvariantCulture, ActivityKeyFormat, portal, userKey);
    }

    public static string BuildLastActivityKey(string portal, string userKey)
    {
        // The same arguments give RenraTia:sess-last:Teacher:42, so a user's two keys differ only
        // in their second segment.
        return string.Format(CultureInfo.InvariantCulture, LastActivityKeyFormat, portal, userKey);
    }

    public static string FormatValue(DateTime when)
    {
        // ToUniversalTime leaves a Utc-kind value unchanged and treats Local or Unspecified values
        // as local time. The o format then gives a round-trippable string ending in Z.
        return when.ToUniversalTime().ToString(ValueFormat, CultureInfo.InvariantCulture);
    }
}

/// <summary>
/// 把请求 Host 映射成 Portal 名的唯一实现。
/// Admin 是空 Host 与未知域名的安全默认。
/// </summary>
public static class SessionPortals
{
    /// <summary>
    /// 由 Host 推导 Portal（<c>Admin</c> / <c>Teacher</c> / <c>Student</c>）。
    /// 无效/空 Host 与未知域名返回 <c>Admin</c>。
    /// </summary>
    public static string ResolveFromHost(string host)
    {
        // A null label means the normalized host was empty.
        var first = ExtractFirstLabel(host);
        if (first == null)
        {
            return nameof(SessionPortal.Admin);
        }

        if (!TenantDomainParser.TryGetEntryType(first, out var entryType))
        {
            return nameof(SessionPortal.Admin);
        }

        // Only the Teacher and Student entry types map to their own portal; any other
        // TenantEntryType value also yields Admin. Using nameof keeps the returned strings equal
        // to the SessionPortal member names.
        return entryType switch
        {
            TenantEntryType.Teacher => nameof(SessionPortal.Teacher),
            TenantEntryType.Student => nameof(SessionPortal.Student),
            _ => nameof(SessionPortal.Admin)
        };
    }

    // 经 TenantDomainParser.NormalizeHost 规范化后取首段；规范化结果为空时返回 null。
    private static string ExtractFirstLabel(string host)
    {
        var value = TenantDomainParser.NormalizeHost(host);
        if (value.Length == 0)
        {
            return null;
        }

        // If the normalized value is abc.example.org, the label is abc. A leading dot fails the
        // dot > 0 test, so such a value keeps its whole text as the label.
        var dot = value.IndexOf('.');
        if (dot > 0)
        {
            return value[..dot];
        }

        // 不含点的 Host 整体作为首段。
        return value;
    }
}

/// <summary>
/// 写入会话活动心跳（Redis 单批次）：
/// 活动键 <c>RenraTia:sess-act:{Portal}:{UserKey}</c>、值 = 请求时间（UTC 往返格式）、TTL = 闲置阈值
/// （<c>LoginSession:IdleTimeoutHours</c>，默认 2h）；同时写「上一次心跳」键，TTL 7 天。
///
/// 写入失败不向调用方抛出、只记日志——Redis 故障时降级为「不续期」，不影响业务请求。
/// </summary>
public class RedisSessionActivityHeartbeat : IActivityHeartbeat
{
    /// <summary>闲置阈值配置键。</summary>
    public const string IdleTimeoutHoursConfigKey = "LoginSession:IdleTimeoutHours";

    /// <summary>闲置阈值缺省 2h。</summary>
    public const double DefaultIdleTimeoutHours = 2.0;

    /// <summary>续期一次请求活动：写 Redis；Redis 故障只打日志不抛出。</summary>
    public async Task TouchAsync(
        string portal,
        string userKey,
        DateTime? whenUtc = null)
    {
        try
        {
            // A blank portal or user key returns before Redis is touched, so a key with an empty
            // segment is never written.
            if (string.IsNullOrWhiteSpace(portal) || string.IsNullOrWhiteSpace(userKey))
            {
                return;
            }

            var multiplexer = GetMultiplexer();
            // Null means IConnectionMultiplexer isn't registered. Because the lookup runs only
            // once, later calls return here immediately.
            if (multiplexer == null)
            {
                return;              // 无 Redis：不续期
            }

            // Both keys receive this same string, taken from whenUtc or the current UTC time.
            var value = SessionActivityKeys.FormatValue(whenUtc ?? DateTime.UtcNow);
            var ttl = GetIdleTimeout();
            // Both SETs are queued on the batch and sent together only when Execute is called;
            // their tasks complete as Redis replies.
            var batch = multiplexer.GetDatabase().CreateBatch();
            var activityWrite = batch.StringSetAsync(
                SessionActivityKeys.BuildActivityKey(portal, userKey),
                value, ttl);
            var lastWrite = batch.StringSetAsync(
                SessionActivityKeys.BuildLastActivityKey(portal, userKey),
                value, SessionActivityKeys.LastActivityTtl);
            batch.Execute();

            // 最多等待 300ms：超时仍未写完则不再等待，交给后台观察结果，不阻塞响应。
            var write = Task.WhenAll(activityWrite, lastWrite);
            // Waits for both writes or 300 ms, whichever finishes first. If the delay wins, the
            // writes keep running and ObserveFailure attaches a logging continuation, so a slow
            // Redis doesn't hold up the response.
            if (!ReferenceEquals(await Task.WhenAny(write, Task.Delay(WriteBudgetMilliseconds)), write))
            {
                ObserveFailure(write, portal);
            }
        }
        catch (Exception ex)
        {
            // Covers synchronous failures such as getting the database or building the batch; only
            // a debug entry is written, and nothing is rethrown.
            _logger.LogDebug(ex,
                "会话活动心跳写入失败（portal={Portal}），已忽略", portal);
        }
    }

    /// <summary>超出等待预算后在后台观察写入结果，失败只记日志。</summary>
    private void ObserveFailure(Task write, string portal)
    {
        // ExecuteSynchronously runs the check on the thread that completes the write. Reading
        // t.Exception marks the fault as observed.
        write.ContinueWith(
            t =>
            {
                if (t.IsFaulted)
                {
                    _logger.LogDebug(t.Exception,
                        "会话活动心跳后台写入失败（portal={Portal}），已忽略",
                        portal);
                }
            },
            TaskContinuationOptions.ExecuteSynchronously);
    }

    /// <summary>Redis 的 IConnectionMultiplexer 未被启用（未被注册）时返回 null，由调用方降级。</summary>
    private IConnectionMultiplexer GetMultiplexer()
    {
        // The flag, not a null check, records that resolution already happened, so a missing
        // registration is not looked up again on every call.
        if (_multiplexerResolved)
        {
            return _multiplexer;
        }

        // GetService returns null for an unregistered type.
        _multiplexer = _services.GetService<IConnectionMultiplexer>();
        _multiplexerResolved = true;

        if (_multiplexer == null)
        {
            _logger.LogDebug("Redis 未启用（IConnectionMultiplexer 未注册），会话活动心跳降级为空操作");
        }

        return _multiplexer;
    }

    /// <summary>读取闲置阈值配置；缺失或非正数时用缺省值。</summary>
    private TimeSpan GetIdleTimeout()
    {
        // Example: a setting of 1.5 gives 90 minutes. A missing, non-numeric, zero or negative
        // value gives the 2-hour default.
        if (double.TryParse(_configuration[IdleTimeoutHoursConfigKey], NumberStyles.Any, CultureInfo.InvariantCulture, out var hours) && hours > 0)
        {
            return TimeSpan.FromHours(hours);
        }

        return TimeSpan.FromHours(DefaultIdleTimeoutHours);
    }

    /// <summary>心跳写入的等待预算（毫秒）。</summary>
    private const int WriteBudgetMilliseconds = 300;

    /// <summary>
    /// The service provider is kept so the multiplexer can be resolved lazily on the first
    /// TouchAsync rather than in the constructor.
    /// </summary>
    private readonly IServiceProvider _services;
    private readonly IConfiguration _configuration;private readonly ILogger<RedisSessionActivityHeartbeat> _logger;
    /// <summary>
    /// Holds the cached multiplexer, which is meaningful only once _multiplexerResolved is true and
    /// may stay null.
    /// </summary>
    private IConnectionMultiplexer _multiplexer;
    private bool _multiplexerResolved;

    public RedisSessionActivityHeartbeat(
        IServiceProvider services,
        IConfiguration configuration,
        ILogger<RedisSessionActivityHeartbeat> logger = null)
    {
        _services = services;
        _configuration = configuration;
        // The logger is optional; without one, a no-op logger keeps every _logger call valid.
        _logger = logger ?? NullLogger<RedisSessionActivityHeartbeat>.Instance;
    }
}

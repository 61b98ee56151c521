/*
 * Stores a compact summary of every finished span in a concurrent queue and trims the oldest
 * entries back to Capacity. The OpenTelemetry tracing pipeline calls OnEnd, while Snapshot and
 * Clear read and empty the same queue for other callers. Each summary copies identifiers, timing
 * and status, plus only the tag keys on an allowlist.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using OpenTelemetry;

namespace RenraTia.AspNetCore.Telemetry;

/// <summary>
/// 以 <see cref="BaseProcessor{Activity}"/> 形式挂到 tracing 管道上的内存环形缓冲：
/// 每个结束的 span 记一条紧凑摘要，最多保留 <see cref="Capacity"/> 条，满了丢最老的。
/// </summary>
public sealed class RenraTiaActivityRingBuffer : BaseProcessor<Activity>
{
    /// <summary>保留基数：满了丢最老的。</summary>
    public const int Capacity = 500;

    /// <summary>一条 span 的紧凑摘要（供 API 响应直接序列化）。</summary>
    public sealed class SpanSummary
    {
        public string TraceId { get; set; }
        public string SpanId { get; set; }
        public string ParentSpanId { get; set; }
        public string Name { get; set; }
        /// <summary>Activity 的 kind（Internal/Server/Client/Consumer/Producer）。</summary>
        public string Kind { get; set; }
        /// <summary>产生该 span 的 ActivitySource 名。</summary>
        public string Source { get; set; }
        /// <summary>耗时，毫秒（保留两位小数）。</summary>
        public double DurationMs { get; set; }
        /// <summary>开始时间（UTC）。</summary>
        public DateTime StartTimeUtc { get; set; }
        /// <summary>Ok / Error / Unset（Activity.Status）。</summary>
        public string Status { get; set; }
        /// <summary>
        /// 白名单关键属性（OpenTelemetry 语义属性 + renratia.* 自定义标记）。
        /// 不带用户名、敏感字段等业务参数。
        /// </summary>
        public Dictionary<string, string> Tags { get; set; } = new();
    }

    /// <summary>按写入顺序取最近 <paramref name="take"/> 条；take ≤ 0 返回全量。</summary>
    public IReadOnlyList<SpanSummary> Snapshot(int take)
    {
        // ToArray copies the queue in enqueue order, oldest first. Example: with 500 entries and
        // take 20, Skip(480) returns the newest 20, still oldest first. A take of 0, a negative
        // take or one at least the count returns the whole copy.
        var all = _items.ToArray();
        return take > 0 && take < all.Length
            ? all.Skip(all.Length - take).ToArray()
            : all;
    }

    /// <summary>清空缓冲。</summary>
    public void Clear()
    {
        // Dequeues until the queue reports empty, discarding each item.
        while (_items.TryDequeue(out _))
        {
        }
    }

    public override void OnEnd(Activity data)
    {
        // A root span has a default ParentSpanId and is stored with null there. DurationMs is
        // rounded to two places, so 12.3456 becomes 12.35.
        _items.Enqueue(new SpanSummary
        {
            TraceId = data.TraceId.ToHexString(),
            SpanId = data.SpanId.ToHexString(),
            ParentSpanId = data.ParentSpanId == default ? null : data.ParentSpanId.ToHexString(),
            Name = data.DisplayName,
            Kind = data.Kind.ToString(),
            Source = data.Source.Name,
            DurationMs = Math.Round(data.Duration.TotalMilliseconds, 2),
            StartTimeUtc = data.StartTimeUtc,
            Status = data.Status.ToString(),
            Tags = ExtractTags(data)
        });

        // Trims from the front after each insert. Example: the 501st entry raises Count to 501,
        // and one dequeue removes the oldest. The Count test comes first, so TryDequeue runs only
        // when over the limit.
        while (_items.Count > Capacity && _items.TryDequeue(out _))
        {
        }
    }

    /// <summary>
    /// 只抓白名单关键属性，不泄露完整属性字典。
    /// 用 <see cref="Activity.TagObjects"/> 读取，非字符串值的属性也能取到。
    /// </summary>
    private static Dictionary<string, string> ExtractTags(Activity activity)
    {
        var tags = new Dictionary<string, string>(StringComparer.Ordinal);
        // Non-string values such as integer status codes are converted with ToString, and a null
        // value is stored as null.
        foreach (var pair in activity.TagObjects)
        {
            if (IsSafeTag(pair.Key))
            {
                tags[pair.Key] = pair.Value?.ToString();
            }
        }

        return tags;
    }

    private static bool IsSafeTag(string key)
    {
        // The renratia. prefix is matched ordinally and is case-sensitive, so RenraTia.x is
        // dropped. Every other key must exactly equal one of the listed names.
        return key.StartsWith("renratia.", StringComparison.Ordinal)
               || key is "http.request.method"
               or "http.response.status_code"
               or "url.path"
               or "url.scheme"
               or "rpc.system"
               or "rpc.method"
               or "server.address"
               or "server.port"
               or "db.system"
               or "db.namespace"
               or "db.operation.name"
               or "otel.status_code";
    }

    /// <summary>
    /// OnEnd, Snapshot and Clear all share this queue, and ConcurrentQueue lets them run on
    /// different threads without a lock.
    /// </summary>
    private readonly ConcurrentQueue<SpanSummary> _items = new();
}

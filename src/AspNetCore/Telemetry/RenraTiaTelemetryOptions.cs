/*
 * Holds the settings bound from the "OpenTelemetry" section. Normalize coerces bad values before
 * AddRenraTiaTelemetry reads them.
 */
namespace RenraTia.AspNetCore.Telemetry;

/// <summary>
/// RenraTia 自建的 OpenTelemetry 开关。
/// </summary>
public class RenraTiaTelemetryOptions
{
    public const string SectionName = "OpenTelemetry";

    /// <summary>是否启用 OpenTelemetry。关掉则所有 Instrumentation 都不装。</summary>
    public bool IsEnabled { get; set; } = true;

    /// <summary>OTLP exporter 的目标端点。空则不导出。</summary>
    public string? OtlpEndpoint { get; set; }

    /// <summary>OTLP exporter 协议。"Grpc"（默认）或 "HttpProtobuf"。</summary>
    public string Protocol { get; set; } = "Grpc";

    /// <summary>采样率 [0,1]。</summary>
    public double SamplingRatio { get; set; } = 1.0;

    /// <summary>是否注册 EF Core Instrumentation（把每条 SQL 包成 child span）。</summary>
    public bool IncludeSql { get; set; } = true;

    /// <summary>最近 N 个 span 缓存（供 <c>/telemetry/recent</c> 自检端点读取）。0=关闭。</summary>
    public int RingBufferSize { get; set; } = RenraTiaActivityRingBuffer.Capacity;

    /// <summary>把 span 与 metric 直接打到 Console。</summary>
    public bool ConsoleExporter { get; set; }

    /// <summary>
    /// 自动修复畸形配置值（如 SamplingRatio=2 / RingBufferSize=-1 / Protocol="Foobar"），
    /// 把非法值裁到合法范围。
    /// </summary>
    public RenraTiaTelemetryOptions Normalize()
    {
        // NaN needs its own check because it fails both range comparisons. An out-of-range ratio
        // resets to 1.0 rather than being clamped, so 2 and -0.5 both become 1.0.
        if (SamplingRatio is < 0 or > 1 || double.IsNaN(SamplingRatio))
        {
            SamplingRatio = 1.0;
        }
        // A negative size becomes 0, which disables the buffer.
        if (RingBufferSize < 0)
        {
            RingBufferSize = 0;
        }
        // Any other value, including null or "Foobar", becomes "Grpc"; "httpprotobuf" is kept as
        // written.
        if (!string.Equals(Protocol, "HttpProtobuf", StringComparison.OrdinalIgnoreCase))
        {
            Protocol = "Grpc";
        }
        // Returns the same instance, so the call can be chained.
        return this;
    }
}

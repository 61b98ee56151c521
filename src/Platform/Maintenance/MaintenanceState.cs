/*
 * The platform's maintenance switch as MaintenanceModeMiddleware reads it: JSON stored under the
 * cache key RenraTia:Maintenance:State, with the property names as written here.
 */
namespace RenraTia.Platform.Maintenance;

/// <summary>
/// 维护模式状态。
/// </summary>
public class MaintenanceState
{
    /// <summary>是否处于维护中。</summary>
    public bool Enabled { get; set; }

    /// <summary>展示给用户的维护说明；为空时用默认文案。</summary>
    public string? Message { get; set; }

    /// <summary>预计恢复时间（原样展示）。</summary>
    public string? ExpectedEnd { get; set; }

    /// <summary>维护期放行的调用方 IP，逗号分隔。</summary>
    public string? AllowedIps { get; set; }
}

/*
 * Normalizes request hosts and maps a host's first label to its tenant entry type, using the
 * default portal prefixes (teacher, student, www).
 */
namespace RenraTia.MultiTenancy;

/// <summary>
/// 租户域名解析工具：Host 规范化与首段 → 入口类型。
/// </summary>
public static class TenantDomainParser
{
    /// <summary>空白返回空串；否则去首尾空白并转小写（保留开头的点）。</summary>
    public static string NormalizeHost(string host)
    {
        return string.IsNullOrWhiteSpace(host) ? string.Empty : host.Trim().ToLowerInvariant();
    }

    /// <summary>首段为已知门户前缀时给出入口类型；其他首段返回 false。</summary>
    public static bool TryGetEntryType(string label, out TenantEntryType entryType)
    {
        switch (label)
        {
            case "teacher":
                entryType = TenantEntryType.Teacher;
                return true;
            case "student":
                entryType = TenantEntryType.Student;
                return true;
            case "www":
                entryType = TenantEntryType.Official;
                return true;
            default:
                entryType = default;
                return false;
        }
    }
}

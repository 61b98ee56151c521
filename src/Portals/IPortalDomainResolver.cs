using RenraTia.AspNetCore;

namespace RenraTia.Portals;

/// <summary>
/// 门户域名解析器：基于 HttpContext.Request.Host，产出"当前请求所属的门户 + 任意门户的绝对 URL"。
///
/// 由当前请求 Host 拆出 BaseDomain。
/// 各门户前缀由 <c>RenraTia:Portal:Subdomains</c> 配置（默认 ops/teacher/student/www/auth），
/// 换域名只改 appsettings，不改代码。
///
/// 用途：
/// <list type="bullet">
///   <item>登录回跳 returnUrl —— 构造目标门户的绝对 URL；</item>
///   <item>菜单 / 卡片 href —— 跨域名时改写为当前主机可访问的绝对 URL；</item>
///   <item>租户域名校验 —— 判断当前请求 Host 属于哪个门户。</item>
/// </list>
/// </summary>
public interface IPortalDomainResolver
{
    /// <summary>当前请求 Host（小写）</summary>
    string CurrentHost { get; }

    /// <summary>基础域名</summary>
    string BaseDomain { get; }

    /// <summary>当前请求的 scheme（http / https）</summary>
    string Scheme { get; }

    /// <summary>指定门户的子域名前缀（无末尾点），如 <c>ops</c></summary>
    string GetSubdomain(PortalKind kind);

    /// <summary>指定门户的完整主机名</summary>
    string GetHost(PortalKind kind);

    /// <summary>构造指定门户的绝对 URL（含 scheme），path 为站内相对路径（默认 "/"）</summary>
    string GetUrl(PortalKind kind, string path = "/");

    /// <summary>当前 host 是否就是指定门户</summary>
    bool IsCurrent(PortalKind kind);

    /// <summary>批量构造一组门户的绝对 URL —— 用于"登录回跳候选 host"</summary>
    IReadOnlyList<string> GetUrls(IEnumerable<PortalKind> kinds, string path = "/");
}

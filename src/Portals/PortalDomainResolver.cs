/*
 * Turns a portal kind into an absolute URL rooted at the current request's own domain. Subdomain
 * prefixes are read once from configuration at construction, and any missing or blank entry is
 * taken from a built-in default table. BaseDomain strips the first host label only when it matches
 * one of those prefixes. GetHost prepends the requested prefix, GetUrl adds the request scheme and
 * port and a normalized path, and IsCurrent compares GetHost with the live request host. Everything except
 * the prefix table is recomputed from HttpContext on each call, so results follow whichever
 * request is current.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Volo.Abp.DependencyInjection;

namespace RenraTia.Portals;

/// <summary>
/// 把门户身份渲染成绝对 URL 的默认实现（见 <see cref="IPortalDomainResolver"/>）。
///
/// 解析当前请求自己的域名：Host 取自 HttpContext（反向代理场景须 <c>ForwardedHeaders</c> 中间件
/// 已生效，否则这里读到的是反代 upstream），scheme 取自请求（生产走 HTTPS）。
/// 以 Transient 方式注册。
/// </summary>
public class PortalDomainResolver(
    IHttpContextAccessor httpContextAccessor,
    IConfiguration configuration) : IPortalDomainResolver, ITransientDependency
{
    /// <summary>门户子域名的配置节路径。</summary>
    public const string SubdomainsSectionName = "RenraTia:Portal:Subdomains";

    /// <summary>
    /// 各门户的子域名前缀，构造时一次性读取配置（查表热路径 O(1)）。
    ///
    /// 例：假设配置只列了 Ops=ops、Student=learn，
    /// _subdomains 实际是 { Ops:"ops", Student:"learn", Teacher:"teacher", Official:"www", Auth:"auth" } ——
    /// "ops"、"learn" 来自配置，其余没列的枚举用 DefaultSubdomains 兜底。
    /// </summary>
    private readonly Dictionary<PortalKind, string> _subdomains = LoadSubdomains(configuration);

    /// <summary>当前访问门户的域名（取自 HttpContext.Request.Host.Host）。无请求上下文或为空白时返回 null（调用点做防护）。</summary>
    public string? CurrentHost =>
        httpContextAccessor.HttpContext?.Request?.Host.Host is { } host && !string.IsNullOrWhiteSpace(host)
            ? host
            : null;

    /// <summary>scheme 取自请求（生产走 https）；无上下文时退化为 https（生产环境总是 HTTPS）。</summary>
    public string Scheme =>
        httpContextAccessor.HttpContext?.Request?.Scheme is { } scheme && !string.IsNullOrWhiteSpace(scheme)
            ? scheme
            : "https";

    /// <summary>
    /// 当前请求所在的根域名。
    ///
    /// 例：当前访问 <c>ops.&lt;根域名&gt;</c>，首段 "ops" 是门户子域名 → 剥掉它返回根域名。
    /// 直接访问根域名（无子域名）则原样返回。整套计算基于「请求自己的域名」：开发 localhost / 预览环境随请求动态得出。
    /// </summary>
    public string BaseDomain
    {
        get
        {
            string host = CurrentHost ?? string.Empty;
            if (string.IsNullOrWhiteSpace(host)) return string.Empty;

            var dotIndex = host.IndexOf('.');
            // A dotIndex of 0, meaning the host starts with ".", is also returned unchanged rather
            // than split.
            if (dotIndex <= 0) return host; // 无 "."：host 已是根域名（例如容器内 "backend"），原样返回

            string firstLabel = host[..dotIndex];
            // Matching is case-insensitive against every configured prefix, not only the one being
            // looked up. Example: host "OPS.a.b" gives firstLabel "OPS", which matches "ops", so
            // "a.b" is returned; "api.a.b" matches nothing and is returned whole.
            bool isPortalSubdomain = _subdomains.Values
                .Any(v => string.Equals(v, firstLabel, StringComparison.OrdinalIgnoreCase));

            // Only one label is stripped, so "ops.x.a.b" yields "x.a.b".
            return isPortalSubdomain ? host[(dotIndex + 1)..] : host;
        }
    }

    /// <summary>子域名前缀。缺项时防御性回退 DefaultSubdomains（不 KeyNotFoundException）。</summary>
    public string GetSubdomain(PortalKind kind)
        => _subdomains.TryGetValue(kind, out var prefix) ? prefix : DefaultSubdomains[kind];

    /// <summary>门户的完整 host（子域名前缀 + "." + 根域名）。</summary>
    public string GetHost(PortalKind kind)
    {
        var baseDomain = BaseDomain;
        var prefix = GetSubdomain(kind);

        return string.IsNullOrEmpty(baseDomain) ? prefix : $"{prefix}.{baseDomain}";
    }

    public string GetUrl(PortalKind kind, string path = "/")
    {
        // A blank path becomes "/", and a missing leading slash is added: "courses" becomes
        // "/courses". Anything else in the path is appended as given.
        var normalizedPath = string.IsNullOrWhiteSpace(path) ? "/" :
            path.StartsWith('/') ? path : $"/{path}";

        // The request's own port is kept, so links built on a non-default port stay on it.
        var port = httpContextAccessor.HttpContext?.Request?.Host.Port is { } p ? $":{p}" : string.Empty;

        return $"{Scheme}://{GetHost(kind)}{port}{normalizedPath}";
    }

    public bool IsCurrent(PortalKind kind)
    {
        var currentHost = CurrentHost;
        if (string.IsNullOrWhiteSpace(currentHost)) return false;

        //配置信息的host
        var expectedHost = GetHost(kind);
        // The comparison is exact apart from case. A request on "x.a.b", where "x" is not a known
        // prefix, keeps "x" in BaseDomain, so the expected host becomes "ops.x.a.b" and the result
        // is false.
        return string.Equals(currentHost, expectedHost, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Results keep the order of kinds and are materialized at once; duplicate kinds produce
    /// duplicate URLs.
    /// </summary>
    public IReadOnlyList<string> GetUrls(IEnumerable<PortalKind> kinds, string path = "/")
        => kinds.Select(kind => GetUrl(kind, path)).ToList();

    /// <summary>
    /// 从配置里读出每个门户的子域名前缀。
    ///
    /// 配置节不存在时直接复制默认表；否则对 PortalKind 的每个值按键名不区分大小写匹配配置项，
    /// 匹配不上或值为空白时用 DefaultSubdomains 兜底，匹配到的值去掉首尾空白和 "."。
    /// 配置中不对应任何 PortalKind 的键被忽略。
    /// </summary>
    private static Dictionary<PortalKind, string> LoadSubdomains(IConfiguration configuration)
    {
        var section = configuration.GetSection(SubdomainsSectionName);
        // Building a new Dictionary from the read-only default table gives this instance its own
        // copy.
        if (!section.Exists()) return new(DefaultSubdomains);

        // A section that binds to null is treated as an empty map, so every kind falls back to its
        // default.
        var cfg = section.Get<Dictionary<string, string>>() ?? [];
        var result = new Dictionary<PortalKind, string>();

        // Iterating the enum rather than the configuration gives the result exactly one entry per
        // PortalKind value.
        foreach (var portalKind in Enum.GetValues<PortalKind>())
        {
            //通过不区分大小写匹配，匹配不上时 KeyValuePair 为 default（Value 为 null）
            var kv = cfg.FirstOrDefault(p => string.Equals(p.Key, portalKind.ToString(), StringComparison.OrdinalIgnoreCase));

            // Example: a configured " .learn. " is stored as "learn".
            result[portalKind] = string.IsNullOrWhiteSpace(kv.Value) ? DefaultSubdomains[portalKind] : kv.Value.Trim().Trim('.');//前缀不能为空格，也不能带 .
        }

        return result;
    }

    /// <summary>默认前缀兜底表（配置缺项时使用）。</summary>
    private static readonly IReadOnlyDictionary<PortalKind, string> DefaultSubdomains = new Dictionary<PortalKind, string>
    {
        [PortalKind.Ops] = "ops",
        [PortalKind.Teacher] = "teacher",
        [PortalKind.Student] = "student",
        [PortalKind.Official] = "www",
        [PortalKind.Auth] = "auth"
    };
}

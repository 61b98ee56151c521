/*
 * Short-circuits requests with a 503 while a maintenance state stored in the distributed cache is
 * enabled, and otherwise hands them to the next middleware. InvokeAsync first checks exempt paths,
 * loopback callers and signed-in admins without touching the cache. TryReadStateAsync then reads
 * and parses the state and returns null for every pass-through case: no key, a disabled state, a
 * caller on the IP allowlist, or any read or parse error. Only a non-null enabled state reaches
 * WriteMaintenanceResponseAsync, which chooses between JSON and a self-contained HTML page.
 */
using System;
using System.Net;
using System.Text.Json;
using System.Threading.Tasks;
using RenraTia.Platform.Maintenance;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Logging;

namespace RenraTia.AspNetCore;

/// <summary>
/// 平台「维护模式」中间件：读 Redis 里的维护状态（秒级生效）→ 启用时统一返回 503。
///
/// 放行范围（受控门 + 健康检查 + 静态资源）避免管理员自锁：
///  - 本机回环、Admin 角色、登录链路（/Account、OIDC 回调）与 /Maintenance 页继续放行；
///  - 维护状态里 IP 白名单精确命中的请求放行；
///  - 其余请求一律 503 + Retry-After：/api 或 Accept 含 JSON 时返回 JSON，否则返回自包含的简易 HTML 页；
///  - 静态资源：放行（样式得正常加载）。
/// </summary>
public class MaintenanceModeMiddleware
{
    /// <summary>
    /// 维护期无条件放行的路径前缀：
    /// 登录链路 /Account 与 OIDC 回调、维护页本身 /Maintenance、存活/就绪探针 /health /healthz、
    /// 以及 favicon、样式脚本等静态资源前缀。
    /// </summary>
    private static readonly string[] ExemptPrefixes =
    {
        "/Account", "/signin-oidc", "/signout-callback-oidc",   // 登录、OIDC 回调
        "/Maintenance",                                        // 各项目自己的维护页
        "/health", "/healthz",                                 // 存活 / 就绪探针（负载均衡依赖它判活）
        "/favicon.ico", "/lib", "/css", "/js", "/images", "/img", "/fonts",
        "/_framework", "/_content", "/_vs", "/swagger", "/signalr-hubs", "/.well-known"
    };

    /// <summary>
    /// Checked with ClaimsPrincipal.IsInRole, so the user's role claim must carry this exact value
    /// for the admin bypass to apply.
    /// </summary>
    private const string AdminRoleName = "admin";

    private readonly RequestDelegate _next;
    private readonly ILogger<MaintenanceModeMiddleware> _logger;

    public MaintenanceModeMiddleware(RequestDelegate next, ILogger<MaintenanceModeMiddleware> logger)
    {
        _next = next;
        _logger = logger;
    }

    /// <summary>
    /// IDistributedCache is an InvokeAsync parameter rather than a constructor argument, so it is
    /// resolved from the request's services on each call.
    /// </summary>
    public async Task InvokeAsync(HttpContext context, IDistributedCache cache)
    {
        // ── 1. 先判豁免，绕开 Redis 读取（登录/探针/静态资源等高频请求无需查状态）──
        if (IsExempt(context))
        {
            await _next(context);
            return;
        }

        // ── 2. 读 Redis 维护状态：故障 / 未启用 / 白名单放行 → 透传 ──
        var state = await TryReadStateAsync(context, cache);

        // A null state covers a missing key, a disabled flag, an allowlisted caller and a cache
        // failure alike.
        if (state is null || !state.Enabled)
        {
            await _next(context);
            return;
        }

        // ── 3. 写 503 ──
        await WriteMaintenanceResponseAsync(context, state);
    }

    private static bool IsExempt(HttpContext context)
    {
        var path = context.Request.Path;

        foreach (var prefix in ExemptPrefixes)
        {
            // StartsWithSegments matches whole segments and ignores case here, so /account/login
            // matches /Account but /Accounts does not.
            if (path.StartsWithSegments(prefix, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        // A request arriving through a proxy shows the proxy's address here unless forwarded
        // headers were applied earlier in the pipeline.
        if (context.Connection.RemoteIpAddress is { } remote && IPAddress.IsLoopback(remote))
        {
            return true;
        }

        // The admin bypass only works if authentication has already run; otherwise User is
        // unauthenticated and this returns false.
        return (context.User?.Identity?.IsAuthenticated ?? false)
            && context.User.IsInRole(AdminRoleName);
    }

    private async Task<MaintenanceState?> TryReadStateAsync(HttpContext context, IDistributedCache cache)
    {
        try
        {
            // This key is the only source of state, and a missing or blank value means maintenance
            // is off.
            var raw = await cache.GetStringAsync("RenraTia:Maintenance:State");
            if (string.IsNullOrWhiteSpace(raw))
            {
                return null; // 无状态键 = 未维护
            }
            // Malformed JSON throws here and is caught below, so a bad state value also lets
            // requests through.
            var state = JsonSerializer.Deserialize<MaintenanceState>(raw);
            if (state is null || !state.Enabled)
            {
                return null;
            }

            // IP 白名单：请求方 IP 精确命中时本次放行。
            var allowedRaw = state.AllowedIps;
            if (!string.IsNullOrWhiteSpace(allowedRaw))
            {
                var remoteIp = context.Connection.RemoteIpAddress?.ToString();
                if (!string.IsNullOrEmpty(remoteIp))
                {
                    var parts = allowedRaw.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                    if (Array.Exists(parts, p => string.Equals(p, remoteIp, StringComparison.OrdinalIgnoreCase)))
                    {
                        // Returning null makes an allowlisted caller indistinguishable from
                        // maintenance being off.
                        return null;
                    }
                }
            }

            return state;
        }
        catch (Exception ex)
        {
            // Redis 故障必须"故障放行"（本次视为非维护），绝不能因为 Redis 挂而让全站 503。
            _logger.LogWarning(ex, "读取维护模式状态失败，本次请求按「未维护」放行。");
            return null;
        }
    }

    private async Task WriteMaintenanceResponseAsync(
        HttpContext context,
        MaintenanceState state)
    {
        // Retry-After is in seconds, so 300 means five minutes. The no-store directives stop
        // browsers and proxies from reusing the 503 after maintenance ends.
        context.Response.StatusCode = StatusCodes.Status503ServiceUnavailable;
        context.Response.Headers["Retry-After"] = "300";
        context.Response.Headers["Cache-Control"] = "no-store, no-cache, must-revalidate";

        // JSON is chosen for any path whose first segment is /api, or when the Accept text
        // contains application/json anywhere. For example, "text/html, application/json" still
        // gets JSON.
        var wantsJson = context.Request.Path.StartsWithSegments("/api", StringComparison.OrdinalIgnoreCase)
            || context.Request.Headers.Accept.ToString().Contains("application/json", StringComparison.OrdinalIgnoreCase);

        if (wantsJson)
        {
            context.Response.ContentType = "application/json; charset=utf-8";
            // The anonymous object serializes with its lowercase member names as
            // {"error":{"code","message","expectedEnd"}}, and expectedEnd is written as null when
            // unset.
            var payload = JsonSerializer.Serialize(new
            {
                error = new
                {
                    code = "RenraTia:MaintenanceMode",
                    message = string.IsNullOrWhiteSpace(state.Message)
                        ? "系统正在维护，请稍后再试。"
                        : state.Message,
                    expectedEnd = state.ExpectedEnd
                }
            });
            await context.Response.WriteAsync(payload);
            return;
        }

        context.Response.ContentType = "text/html; charset=utf-8";
        await context.Response.WriteAsync(BuildHtml(state));
    }

    private static string BuildHtml(MaintenanceState state)
    {
        var message = string.IsNullOrWhiteSpace(state.Message)
            ? "系统正在进行例行维护，给您带来不便，敬请谅解。"
            : state.Message;
        // ExpectedEnd is HTML-encoded inside endNote, and endNote is then inserted unencoded so
        // its own markup survives. The message is encoded at its insertion point instead.
        var endNote = string.IsNullOrWhiteSpace(state.ExpectedEnd)
            ? string.Empty
            : $"<p class=\"meta\">预计恢复：{WebUtility.HtmlEncode(state.ExpectedEnd)}</p>";

        // With $$ on the raw literal, only doubled braces interpolate, so the single braces in the
        // CSS stay literal text.
        return $$"""
<!DOCTYPE html>
<html lang="zh-CN">
<head>
<meta charset="utf-8" />
<meta name="viewport" content="width=device-width, initial-scale=1" />
<meta http-equiv="refresh" content="60" />
<title>系统维护中</title>
<style>
  :root { color-scheme: light dark; }
  body { margin:0; min-height:100vh; display:flex; align-items:center; justify-content:center;
         background:#f6f7f9; color:#1f2937;
         font-family:-apple-system,BlinkMacSystemFont,'Segoe UI','PingFang SC','Microsoft YaHei',sans-serif; }
  .box { max-width:520px; margin:24px; padding:40px 36px; background:#fff; border-radius:14px;
          box-shadow:0 8px 28px rgba(15,23,42,.08); text-align:center; }
  .icon { font-size:44px; line-height:1; margin-bottom:16px; }
  h1 { font-size:20px; margin:0 0 12px; }
  p { margin:0 0 10px; font-size:14px; line-height:1.7; color:#4b5563; }
  .meta { color:#6b7280; font-size:13px; }
  .bar { height:3px; width:64px; margin:22px auto 0; border-radius:2px;
          background:linear-gradient(90deg,#3b82f6,#60a5fa); }
</style>
</head>
<body>
  <div class="box">
    <div class="icon">🛠️</div>
    <h1>系统维护中</h1>
    <p>{{WebUtility.HtmlEncode(message)}}</p>
    {{endNote}}
    <p class="meta">本页面每 60 秒自动重试。</p>
    <div class="bar"></div>
  </div>
</body>
</html>
""";
    }
}

/// <summary>
/// <see cref="MaintenanceModeMiddleware"/> 的 <see cref="IApplicationBuilder"/> 扩展，便于在 Program.cs 里 <c>app.UseRenraTiaMaintenanceMode()</c>。
///
/// 放在 <c>UseAuthentication()</c> 之后，确保能拿到登录态做管理员放行判定。
/// </summary>
public static class MaintenanceModeMiddlewareExtensions
{
    public static IApplicationBuilder UseRenraTiaMaintenanceMode(this IApplicationBuilder app)
    {
        // UseMiddleware creates one instance for the whole application, so only constructor
        // dependencies are shared; per-request services come through InvokeAsync.
        return app.UseMiddleware<MaintenanceModeMiddleware>();
    }
}

/*
 * For every request, reads the signed-in user's id, derives a portal name from the request host
 * and records a heartbeat through IActivityHeartbeat, then continues the pipeline. ICurrentUser
 * and IActivityHeartbeat arrive as InvokeAsync parameters, so they are resolved per request.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Volo.Abp.Users;

namespace RenraTia.AspNetCore;

/// <summary>
/// 登录会话活动心跳中间件：每个已认证请求顺带续期「会话活动心跳」
/// （TTL = 约定的「闲置踢下线阈值」）。
///
/// 设计目标——被动心跳，业务层零埋点：
///  - 当前用户已登录时，按请求 Host 推导 portal，以当前 UTC 时间写一次心跳；
///  - 匿名请求不写心跳；
///  - 心跳写入失败（含 Redis 故障）一律吞掉，绝不因心跳失败而让业务请求失败；
///  - 心跳处理完后再继续后续管道。
/// </summary>
public class SessionActivityMiddleware
{
    private readonly RequestDelegate _next;

    public SessionActivityMiddleware(RequestDelegate next)
    {
        _next = next;
    }

    public async Task InvokeAsync(
        HttpContext context,
        ICurrentUser currentUser,
        IActivityHeartbeat heartbeat)
    {
        try
        {
            var userId = currentUser.Id;
            // Id is null for anonymous requests, so those never write a heartbeat.
            if (userId is not null)
            {
                var portal = SessionPortals.ResolveFromHost(context.Request.Host.Host);
                await heartbeat.TouchAsync(portal, userId.Value.ToString(), DateTime.UtcNow);
            }
        }
        catch (Exception) { /* 见类注释：活动记账失败降级为 no-op，不影响业务请求 */ }

        // _next runs outside the try, so exceptions from later middleware still propagate and only
        // heartbeat failures are swallowed.
        await _next(context);
    }
}

/// <summary>
/// <see cref="SessionActivityMiddleware"/> 的 <see cref="IApplicationBuilder"/> 扩展。
/// 放在 <c>UseAuthentication()</c> <b>之后</b>，才能读到当前登录用户。
/// </summary>
public static class SessionActivityMiddlewareExtensions
{
    public static IApplicationBuilder UseRenraTiaSessionActivity(this IApplicationBuilder app)
    {
        return app.UseMiddleware<SessionActivityMiddleware>();
    }
}

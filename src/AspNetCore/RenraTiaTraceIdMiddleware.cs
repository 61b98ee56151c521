/*
 * Makes sure request Activities are created and sampled, and echoes the current trace id to the
 * client in an X-Trace-Id response header.
 */
using System.Diagnostics;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;

namespace RenraTia.AspNetCore;

/// <summary>
/// ASP.NET Core 中间件：类型初始化时注册一个全量采样的 ActivityListener，保证请求 Activity 存在；
/// 当前 TraceId 通过响应头 X-Trace-Id 返回（便于前端记录排查）。
/// </summary>
public class RenraTiaTraceIdMiddleware
{
    private static readonly ActivityListener ActivityListener;

    private readonly RequestDelegate _next;

    /// <summary>
    /// The static constructor runs once, before first use, so the listener is registered once per
    /// process. Listening to every source with AllData makes those sources create Activities.
    /// </summary>
    static RenraTiaTraceIdMiddleware()
    {
        ActivityListener = new()
        {
            ShouldListenTo = _ => true,
            Sample = (ref _) => ActivitySamplingResult.AllData
        };

        // The listener is held in a static field and never disposed, so it stays registered for
        // the life of the process.
        ActivitySource.AddActivityListener(ActivityListener);
    }

    public RenraTiaTraceIdMiddleware(RequestDelegate next)
    {
        _next = next;
    }

    public async Task InvokeAsync(HttpContext context)
    {
        // Reads the Activity current when the middleware runs. The header is set before calling
        // next, so it is in place before the response starts.
        var traceId = Activity.Current?.TraceId.ToString();
        if (!string.IsNullOrEmpty(traceId))
        {
            context.Response.Headers["X-Trace-Id"] = new StringValues(traceId);
        }

        await _next(context);
    }
}

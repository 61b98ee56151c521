/*
 * Adds the trace id middleware to the pipeline; where it is placed decides which requests get the
 * header.
 */
using Microsoft.AspNetCore.Builder;

namespace RenraTia.AspNetCore;

/// <summary>
/// 把 TraceId 中间件加入 ASP.NET Core 请求管道
/// </summary>
public static class RenraTiaTraceIdMiddlewareExtensions
{
    public static IApplicationBuilder UseRenraTiaTraceId(this IApplicationBuilder app) => app.UseMiddleware<RenraTiaTraceIdMiddleware>();
}

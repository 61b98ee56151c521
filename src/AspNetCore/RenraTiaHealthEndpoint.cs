/*
 * Adds a GET /health route in one of two forms. One gives a fixed healthy reply for hosts with no
 * database of their own. The other opens the host's DbContext from request services and returns
 * 503 when the database can't be reached. Both return the route builder for chaining.
 */
using System;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace RenraTia.AspNetCore;

/// <summary>
/// 最小化 health endpoint：无本地 DbContext 的 Host 使用无参版本；
/// 带 DbContext 的 Host 使用泛型版本做真实 DB 可达性探测。
/// </summary>
public static class RenraTiaHealthEndpoint
{
    public static IEndpointRouteBuilder MapRenraTiaHealth(this IEndpointRouteBuilder endpoints)
    {
        // Always reports healthy; it checks nothing beyond the process answering.
        endpoints.MapGet("/health", (HttpContext _) => Results.Json(new
        {
            status = "healthy",
            db = "n/a (remote via HttpApi)"
        }));
        return endpoints;
    }

    /// <summary>
    /// 最小化 health endpoint，基于注入的 DbContext 做真实 DB 可达性探测；不可达或异常时返回 503。
    /// </summary>
    public static IEndpointRouteBuilder MapRenraTiaHealth<TDbContext>(this IEndpointRouteBuilder endpoints)
        where TDbContext : DbContext
    {
        endpoints.MapGet("/health", async (HttpContext http) =>
        {
            try
            {
                // Resolved per request from the request scope, so a scoped DbContext works. A
                // missing registration throws and ends in the 503 branch.
                var db = http.RequestServices.GetRequiredService<TDbContext>();
                var healthy = await db.Database.CanConnectAsync();
                if (!healthy)
                {
                    return Results.Json(new
                    {
                        status = "unhealthy",
                        detail = $"{db.GetType().Name} cannot connect"
                    }, statusCode: 503);
                }

                return Results.Json(new
                {
                    status = "healthy",
                    db = db.GetType().Name
                });
            }
            catch (Exception ex)
            {
                // Any exception, including one from resolution or from the connection attempt,
                // maps to 503 with its message as the detail.
                return Results.Json(new { status = "unhealthy", detail = ex.Message }, statusCode: 503);
            }
        });
        return endpoints;
    }
}

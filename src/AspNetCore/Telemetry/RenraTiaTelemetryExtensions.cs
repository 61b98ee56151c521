/*
 * Registers OpenTelemetry tracing and metrics from the "OpenTelemetry" configuration section, tags
 * each request's span with tenant, user and path, and maps two endpoints that read or clear
 * recently finished spans. AddRenraTiaTelemetry runs during service registration and adds the ring
 * buffer singleton only when RingBufferSize is positive. That one instance receives finished spans
 * as a trace processor and also serves the endpoints. UseRenraTiaTelemetry enriches whatever
 * Activity is current, so it relies on the ASP.NET Core instrumentation having started one. Static
 * assets, health checks and the self-check routes are kept out of tracing.
 */
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text.Json;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Users;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using OpenTelemetry;
using OpenTelemetry.Exporter;
using OpenTelemetry.Instrumentation.AspNetCore;
using OpenTelemetry.Instrumentation.EntityFrameworkCore;
using OpenTelemetry.Instrumentation.Http;
using OpenTelemetry.Metrics;
using OpenTelemetry.Resources;
using OpenTelemetry.Trace;

namespace RenraTia.AspNetCore.Telemetry;

/// <summary>
/// RenraTia 自建 OpenTelemetry 扩展：注册 trace + metric pipeline、
/// 把租户 / 用户 / 路径写入 Activity tags，并挂载自检路由。
/// </summary>
public static class RenraTiaTelemetryExtensions
{
    /// <summary>
    /// 注册 OpenTelemetry trace + metric pipeline。
    /// 必须在 <c>var app = builder.Build()</c> 之前调用。
    /// </summary>
    public static IServiceCollection AddRenraTiaTelemetry(
        this IServiceCollection services,
        IConfiguration configuration,
        string? serviceName = null)
    {
        // The options are bound and normalized into a local copy that drives every registration
        // decision below. A missing section falls back to the defaults: enabled, SQL spans on and
        // a 500-span buffer.
        var options = configuration.GetSection(RenraTiaTelemetryOptions.SectionName).Get<RenraTiaTelemetryOptions>()
                      ?? new RenraTiaTelemetryOptions();
        options.Normalize();
        // This is registered before the enabled check, so the options stay available to consumers
        // even when nothing else is installed.
        services.Configure<RenraTiaTelemetryOptions>(configuration.GetSection(RenraTiaTelemetryOptions.SectionName));
        if (!options.IsEnabled)
        {
            // Returning here installs no instrumentation and no ring buffer, so both telemetry
            // endpoints answer with enabled=false.
            return services;
        }

        // A blank name falls back to the entry assembly name.
        serviceName = string.IsNullOrWhiteSpace(serviceName) ? ResolveDefaultServiceName() : serviceName;

        // Normalize has already turned a negative size into 0, so RingBufferSize=-1 registers no
        // buffer.
        if (options.RingBufferSize > 0)
        {
            services.AddSingleton<RenraTiaActivityRingBuffer>();
        }

        // The service name always carries exactly one "RenraTia." prefix: "RenraTia.Portals" and
        // "Portals" both become "RenraTia.Portals" through TrimPrefix. The version comes from the
        // assembly's informational version, and deployment.environment defaults to "Production"
        // when ASPNETCORE_ENVIRONMENT is unset.
        services
            .AddOpenTelemetry()
            .ConfigureResource(resource => resource
                .AddService(
				   string.Concat("RenraTia.", TrimPrefix(serviceName)),
                    serviceNamespace: null,
				   serviceVersion: typeof(RenraTiaTelemetryExtensions).Assembly
                        .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
                        ?.InformationalVersion,
                    autoGenerateServiceInstanceId: true,
                    serviceInstanceId: null)
                .AddAttributes([
                    new KeyValuePair<string, object>(
                        "deployment.environment",
                        Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT") ?? "Production"),
                    new KeyValuePair<string, object>("service.instance.id", Environment.MachineName),
                    new KeyValuePair<string, object>("renratia.host", serviceName),
                ]))
            .WithTracing(tracing =>
            {
                tracing
                    .AddAspNetCoreInstrumentation(o =>
                    {
                        // Requests whose path IsNoisePath matches get no server span. This also
                        // keeps calls to /telemetry/recent out of the buffer they read.
                        o.Filter = context =>
                            !IsNoisePath(context.Request.Path);
                        o.RecordException = true;
                    })
                    .AddHttpClientInstrumentation(o => o.RecordException = true);

                // With IncludeSql, EF Core database commands are recorded as spans.
                if (options.IncludeSql)
                {
                    tracing.AddEntityFrameworkCoreInstrumentation();
                }

                if (options.ConsoleExporter)
                {
                    tracing.AddConsoleExporter();
                }

                // OTLP export happens only when an endpoint is configured. Traces and metrics
                // share ConfigureOtlp, so both go to the same endpoint with the same protocol.
                if (!string.IsNullOrWhiteSpace(options.OtlpEndpoint))
                {
                    tracing.AddOtlpExporter(o => ConfigureOtlp(o, options));
                }

                if (options.RingBufferSize > 0)
                {
                    // This resolves the singleton registered above, so the processor and the
                    // endpoints share one buffer. It is guarded by the same size condition,
                    // because GetRequiredService would throw if the buffer were never registered.
                    tracing.AddProcessor(sp => sp.GetRequiredService<RenraTiaActivityRingBuffer>());
                }
            })
            .WithMetrics(metrics =>
            {
                // Only instruments created on a Meter named exactly "RenraTia" are collected,
                // alongside ASP.NET Core, HttpClient and runtime metrics. Metrics never reach the
                // ring buffer.
                metrics
                    .AddMeter("RenraTia")
                    .AddAspNetCoreInstrumentation()
                    .AddHttpClientInstrumentation()
                    .AddRuntimeInstrumentation();

                if (options.ConsoleExporter)
                {
                    metrics.AddConsoleExporter();
                }

                if (!string.IsNullOrWhiteSpace(options.OtlpEndpoint))
                {
                    metrics.AddOtlpExporter(o => ConfigureOtlp(o, options));
                }
            });

        return services;
    }

    /// <summary>
    /// 把当前租户、用户与请求路径写入 Activity tags。
    /// </summary>
    public static IApplicationBuilder UseRenraTiaTelemetry(this IApplicationBuilder app)
    {
        // Tags are written before next(), so they are already on the span if later middleware
        // throws. Tenant and user values reflect only what earlier middleware has established by
        // the time this runs.
        return app.Use(async (context, next) =>
        {
            var activity = Activity.Current;
            // When no Activity is current, nothing is tagged and the request just continues.
            if (activity != null)
            {
                var currentTenant = context.RequestServices.GetService<ICurrentTenant>();
                var currentUser = context.RequestServices.GetService<ICurrentUser>();

                // Without a tenant, both tags read "host", so host-side requests stay
                // distinguishable from tenant ones.
                activity.SetTag("renratia.tenant_id", currentTenant?.Id?.ToString() ?? "host");
                activity.SetTag("renratia.tenant_name", currentTenant?.Name ?? "host");
                // Anonymous requests get no user tags at all.
                if (currentUser is { IsAuthenticated: true })
                {
                    activity.SetTag("renratia.user_id", currentUser.Id?.ToString());
                    activity.SetTag("renratia.user_name", currentUser.UserName);
                }

                activity.SetTag("renratia.path", context.Request.Path.Value);
            }

            await next();
        });
    }

    /// <summary>
    /// 挂载 Telemetry 自检路由：读取 / 清空 ring buffer 里的最近 span。
    /// </summary>
    public static IEndpointRouteBuilder MapRenraTiaTelemetry(
        this IEndpointRouteBuilder endpoints)
    {
        // take defaults to 50 and is clamped to 1..500: take=0 returns 1 span and take=1000
        // returns 500.
        endpoints.MapGet("/telemetry/recent", async (HttpContext context, int? take) =>
        {
            var buffer = context.RequestServices.GetService<RenraTiaActivityRingBuffer>();
            // The disabled response is returned before the caller check, so any caller can receive
            // it.
            if (buffer is null)
            {
                return Results.Json(new { enabled = false, reason = "OpenTelemetry:IsEnabled=false 或 RingBufferSize=0" });
            }

            // 只有本机 / Admin 角色可调
            var remoteIp = context.Connection.RemoteIpAddress;
            // isLocal is a nullable bool. A null RemoteIpAddress leaves it null, and the != true
            // test below then treats the caller as not local.
            var isLocal = remoteIp?.IsLoopbackIp();
            // Admin means an authenticated principal in the "admin" role; either local or admin is
            // enough.
            var isAdmin = context.User?.Identity?.IsAuthenticated == true
                          && context.User.IsInRole("admin");

            if (isLocal != true && !isAdmin)
            {
                return Results.StatusCode(403);
            }

            var snapshot = buffer.Snapshot(Math.Clamp(take ?? 50, 1, RenraTiaActivityRingBuffer.Capacity));
            // traceIds counts distinct TraceId values among the returned spans, so 50 spans from 3
            // traces report 3. JsonOptions gives the response camelCase names.
            return Results.Json(new
            {
                enabled = true,
                count = snapshot.Count,
                traceIds = snapshot.Select(x => x.TraceId).Distinct().Count(),
                spans = snapshot,
            }, JsonOptions);
        });

        // Clearing repeats the same disabled response and the same local-or-admin check as the
        // read endpoint.
        endpoints.MapPost("/telemetry/recent/clear", (HttpContext context) =>
        {
            var buffer = context.RequestServices.GetService<RenraTiaActivityRingBuffer>();
            if (buffer is null)
            {
                return Results.Json(new { enabled = false });
            }

            var remoteIp = context.Connection.RemoteIpAddress;
            var isLocal = remoteIp?.IsLoopbackIp();
            var isAdmin = context.User?.Identity?.IsAuthenticated == true
                          && context.User.IsInRole("admin");

            if (isLocal != true && !isAdmin)
            {
                return Results.StatusCode(403);
            }

            buffer.Clear();
            return Results.Json(new { enabled = true, cleared = true });
        });

        return endpoints;
    }

    private static void ConfigureOtlp(OtlpExporterOptions o, RenraTiaTelemetryOptions options)
    {
        // A malformed endpoint makes the Uri constructor throw when the exporter options are
        // built.
        o.Endpoint = new Uri(options.OtlpEndpoint);
        // Only "HttpProtobuf", ignoring case, selects HTTP; every other value uses gRPC.
        o.Protocol = string.Equals(options.Protocol, "HttpProtobuf", StringComparison.OrdinalIgnoreCase)
            ? OtlpExportProtocol.HttpProtobuf
            : OtlpExportProtocol.Grpc;
        // Each export call is given 5000 ms.
        o.TimeoutMilliseconds = 5000;
    }

    private static bool IsNoisePath(PathString path)
    {
        // 静态资源 / 健康检查 / favicon / 自检端点 都是噪音
        var value = path.Value ?? string.Empty;
        // Extension matching ignores case, so "/app/site.JS" counts as noise.
        if (NoiseExtensions.Any(ext => value.EndsWith(ext, StringComparison.OrdinalIgnoreCase)))
        {
            return true;
        }
        // Prefixes without a trailing slash also match longer names, so "/healthz" and
        // "/telemetry/recent" are both noise.
        return value.StartsWith("/health", StringComparison.OrdinalIgnoreCase)
               || value.StartsWith("/telemetry", StringComparison.OrdinalIgnoreCase)
               || value.StartsWith("/favicon", StringComparison.OrdinalIgnoreCase)
               || value.StartsWith("/libs/", StringComparison.OrdinalIgnoreCase)
               || value.StartsWith("/lib/", StringComparison.OrdinalIgnoreCase)
               || value.StartsWith("/css/", StringComparison.OrdinalIgnoreCase)
               || value.StartsWith("/js/", StringComparison.OrdinalIgnoreCase)
               || value.StartsWith("/images/", StringComparison.OrdinalIgnoreCase)
               || value.StartsWith("/_content/", StringComparison.OrdinalIgnoreCase)
               || value.StartsWith("/_framework/", StringComparison.OrdinalIgnoreCase);
    }

    private static readonly string[] NoiseExtensions =
    [
        ".js", ".css", ".map", ".png", ".jpg", ".jpeg", ".gif", ".svg", ".ico", ".woff", ".woff2", ".ttf"
    ];

    /// <summary>
    /// Web defaults give camelCase property names; only the recent-spans response uses these
    /// options.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = false,
    };

    private static string ResolveDefaultServiceName()
    {
        var entryName = Assembly.GetEntryAssembly()?.GetName().Name;
        if (!string.IsNullOrWhiteSpace(entryName))
        {
            return entryName;
        }

        // A null or blank entry assembly name yields "Unknown", which makes the service name
        // "RenraTia.Unknown".
        return "Unknown";
    }

    private static string TrimPrefix(string serviceName)
    {
        // 避免 service.name 出现 "RenraTia.RenraTia.Portals" 这种双重前缀
        const string prefix = "RenraTia.";
        // The prefix match ignores case, so "renratia.Portals" also becomes "Portals".
        return serviceName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
            ? serviceName[prefix.Length..]
            : serviceName;
    }

    /// <summary>
    /// IsLoopback is wrapped as an extension so the endpoints can call it through ?. and get a
    /// nullable result.
    /// </summary>
    private static bool IsLoopbackIp(this IPAddress address)
    {
        return IPAddress.IsLoopback(address);
    }
}

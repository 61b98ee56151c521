/*
 * Jobs 6, 7 and 8: the X-Trace-Id header, the TraceId log property, and the OIDC redirect without
 * client telemetry.
 */
using System.Diagnostics;
using RenraTia.AspNetCore;
using Serilog;
using Serilog.Core;
using Serilog.Events;

namespace RenraTia.Tests;

public class TraceTests
{
    private readonly ExampleHost host = ExampleHost.Shared;

    [Fact]
    public async Task Response_carries_the_request_trace_id()
    {
        var response = await host.SendAsync("/brand");
        // GetValues throws if the header is absent and Single fails if it repeats, so exactly one
        // value must be present, made of 32 lowercase hex characters.
        Assert.Matches("^[0-9a-f]{32}$", response.Headers.GetValues("X-Trace-Id").Single());
    }

    /// <summary>
    /// Keeps only the most recent event, so the assertion reads the one written by the single log
    /// call below.
    /// </summary>
    private sealed class LastEventSink : ILogEventSink
    {
        public LogEvent? Last { get; private set; }

        public void Emit(LogEvent logEvent) => Last = logEvent;
    }

    [Fact]
    public void Log_events_carry_the_current_trace_id()
    {
        var sink = new LastEventSink();
        using var logger = new LoggerConfiguration().Enrich.With<RenraTiaTraceIdEnricher>().WriteTo.Sink(sink).CreateLogger();
        // Starting the activity makes it Activity.Current until disposal, giving the enricher a
        // trace id to read while the event is logged.
        using var activity = new Activity("test").Start();

        logger.Information("inside");

        // The property must be a scalar equal to the activity's trace id in string form.
        Assert.Equal(activity.TraceId.ToString(), ((ScalarValue)sink.Last!.Properties["TraceId"]).Value);
    }

    [Fact]
    public async Task Login_redirects_to_the_authorization_endpoint_without_client_telemetry()
    {
        var response = await host.SendAsync("/Account/Login");

        var location = response.Headers.Location!.ToString();
        Assert.Equal(302, (int)response.StatusCode);
        Assert.StartsWith("https://auth.renratia.localhost/connect/authorize?client_id=renratia-example", location);
        // Neither client telemetry parameter may appear anywhere in the redirect URL.
        Assert.DoesNotContain("x-client-SKU", location);
        Assert.DoesNotContain("x-client-ver", location);
    }
}

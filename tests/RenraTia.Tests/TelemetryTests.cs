/*
 * Jobs 9 and 10: the tracing pipeline's tagged server spans in the ring buffer, its options and
 * buffer rules, and the self-check endpoints.
 */
using System.Diagnostics;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using RenraTia.AspNetCore.Telemetry;

namespace RenraTia.Tests;

/// <summary>
/// Reads spans from the host's RenraTiaActivityRingBuffer to check the tenant, user and path tags
/// on a signed-in request's server span. Other tests cover how Normalize repairs bad options, how
/// the buffer drops its oldest spans and keeps order, and what disabled telemetry reports. The last
/// test checks that the self-check endpoints refuse outside callers but serve admins and clear the
/// buffer.
/// </summary>
public class TelemetryTests
{
    private readonly ExampleHost host = ExampleHost.Shared;

    private RenraTiaActivityRingBuffer Buffer => host.Services.GetRequiredService<RenraTiaActivityRingBuffer>();

    /// <summary>
    /// Polls up to 50 times with a 20 ms wait after each miss, about one second, for the last
    /// Server span whose trace id matches X-Trace-Id; returns null if none shows up.
    /// </summary>
    private async Task<RenraTiaActivityRingBuffer.SpanSummary?> ServerSpanAsync(HttpResponseMessage response)
    {
        // The server span ends just after the response has gone out.
        var traceId = response.Headers.GetValues("X-Trace-Id").Single();
        RenraTiaActivityRingBuffer.SpanSummary? span = null;
        for (var i = 0; i < 50 && span is null; i++, await Task.Delay(20))
        {
            // Snapshot(0) returns the whole buffer, oldest first, as the ring-buffer test shows.
            span = Buffer.Snapshot(0).LastOrDefault(s => s.TraceId == traceId && s.Kind == "Server");
        }

        return span;
    }

    [Fact]
    public async Task Signed_in_request_leaves_its_tagged_server_span_in_the_ring_buffer()
    {
        var user = Guid.NewGuid();
        var tenant = Guid.NewGuid();
        var response = await host.SendAsync("/brand", ExampleHost.SignedIn(user, tenant: tenant, tenantName: "north"));
        var span = await ServerSpanAsync(response);

        Assert.NotNull(span);
        Assert.Equal(tenant.ToString(), span.Tags["renratia.tenant_id"]);
        Assert.Equal("north", span.Tags["renratia.tenant_name"]);
        Assert.Equal(user.ToString(), span.Tags["renratia.user_id"]);
        Assert.Equal("/brand", span.Tags["renratia.path"]);
    }

    [Fact]
    public void Normalize_repairs_malformed_options()
    {
        // A NaN ratio becomes 1.0, a negative size 0 and an unknown protocol Grpc; a ratio of 2 is
        // clamped to 1.0, "httpprotobuf" is kept as written and 0.5 passes unchanged.
        var options = new RenraTiaTelemetryOptions { SamplingRatio = double.NaN, RingBufferSize = -1, Protocol = "Foobar" }.Normalize();
        Assert.Equal((1.0, 0, "Grpc"), (options.SamplingRatio, options.RingBufferSize, options.Protocol));
        options = new RenraTiaTelemetryOptions { SamplingRatio = 2, Protocol = "httpprotobuf" }.Normalize();
        Assert.Equal((1.0, "httpprotobuf"), (options.SamplingRatio, options.Protocol));
        Assert.Equal(0.5, new RenraTiaTelemetryOptions { SamplingRatio = 0.5 }.Normalize().SamplingRatio);
    }

    [Fact]
    public async Task Disabled_telemetry_installs_no_buffer()
    {
        using var off = new ExampleHost(("OpenTelemetry:IsEnabled", "false"));
        // With telemetry off the endpoint still answers an outside caller, with enabled set to
        // false.
        var body = await (await off.SendAsync("/telemetry/recent", ExampleHost.Outside)).Content.ReadAsStringAsync();
        Assert.False(JsonDocument.Parse(body).RootElement.GetProperty("enabled").GetBoolean());
    }

    [Fact]
    public void Ring_buffer_keeps_the_newest_spans_in_order()
    {
        var buffer = new RenraTiaActivityRingBuffer();
        // Capacity + 2 spans overflow the buffer by two, so span-0 and span-1 drop out, and
        // Snapshot(3) gives span-(Capacity-1) to span-(Capacity+1).
        var names = Enumerable.Range(0, RenraTiaActivityRingBuffer.Capacity + 2).Select(i => $"span-{i}").ToList();
        foreach (var name in names)
        {
            // OnEnd is called directly, so no ActivitySource or listener takes part.
            using var activity = new Activity(name).Start();
            buffer.OnEnd(activity);
        }

        Assert.Equal(names.Skip(2), buffer.Snapshot(0).Select(s => s.Name));
        Assert.Equal(names.TakeLast(3), buffer.Snapshot(3).Select(s => s.Name));
    }

    [Fact]
    public async Task Self_check_serves_only_loopback_or_admin_callers_and_clears_the_buffer()
    {
        // An outside caller that is not signed in as admin gets 403 on both endpoints.
        Assert.Equal(403, (int)(await host.SendAsync("/telemetry/recent", ExampleHost.Outside)).StatusCode);
        Assert.Equal(403, (int)(await host.SendAsync(HttpMethod.Post, "/telemetry/recent/clear", ExampleHost.Outside)).StatusCode);

        // The span of an anonymous /brand request must then be among up to 500 recent spans
        // fetched by an admin, and count must equal the array length.
        var traceId = (await ServerSpanAsync(await host.SendAsync("/brand")))!.TraceId;
        var admin = ExampleHost.SignedIn(Guid.NewGuid(), "admin");
        var recent = JsonDocument.Parse(await (await host.SendAsync("/telemetry/recent?take=500", [ExampleHost.Outside, .. admin])).Content.ReadAsStringAsync()).RootElement;
        Assert.Contains(recent.GetProperty("spans").EnumerateArray(), span => span.GetProperty("traceId").GetString() == traceId);
        Assert.Equal(recent.GetProperty("spans").GetArrayLength(), recent.GetProperty("count").GetInt32());

        // Clearing as admin answers 200 and empties the host's buffer; tests run one at a time, so
        // no other request refills it in between.
        Assert.Equal(200, (int)(await host.SendAsync(HttpMethod.Post, "/telemetry/recent/clear", [ExampleHost.Outside, .. admin])).StatusCode);
        Assert.Empty(Buffer.Snapshot(0));
    }
}

/*
 * Job 2: the session heartbeat, written into the real Redis by a request through the example host.
 */
using System.Globalization;
using Microsoft.Extensions.DependencyInjection;
using RenraTia.AspNetCore;
using StackExchange.Redis;

namespace RenraTia.Tests;

/// <summary>
/// Sends requests under teacher and student host names through the shared host and reads the
/// heartbeat keys back from Redis. It then calls SessionPortals.ResolveFromHost directly with
/// assorted hosts.
/// </summary>
public class SessionActivityTests
{
    private readonly ExampleHost host = ExampleHost.Shared;

    [Fact]
    public async Task Signed_in_request_writes_both_keys_and_anonymous_request_writes_none()
    {
        var user = Guid.NewGuid();
        await host.SendAsync("http://teacher.renratia.test/brand", ExampleHost.SignedIn(user));

        // Both keys carry the portal and user id and hold the same round-trip UTC time. The
        // activity key lives two hours and the last-seen key seven days, with one minute allowed
        // for elapsed time.
        var activity = await host.Redis.StringGetWithExpiryAsync($"RenraTia:sess-act:Teacher:{user}");
        var last = await host.Redis.StringGetWithExpiryAsync($"RenraTia:sess-last:Teacher:{user}");
        Assert.Equal(activity.Value, last.Value);
        var when = DateTime.ParseExact(activity.Value!, "o", CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
        Assert.Equal(DateTimeKind.Utc, when.Kind);
        Assert.InRange(DateTime.UtcNow - when, TimeSpan.Zero, TimeSpan.FromMinutes(1));
        Assert.InRange(activity.Expiry!.Value, TimeSpan.FromHours(2) - TimeSpan.FromMinutes(1), TimeSpan.FromHours(2));
        Assert.InRange(last.Expiry!.Value, TimeSpan.FromDays(7) - TimeSpan.FromMinutes(1), TimeSpan.FromDays(7));

        var multiplexer = host.Services.GetRequiredService<IConnectionMultiplexer>();
        // Counts student heartbeat keys of every user on the first endpoint. Tests run one at a
        // time, so a change between before and after could come only from the anonymous request,
        // which sends a name but no X-User-Id.
        int StudentKeys() => multiplexer.GetServer(multiplexer.GetEndPoints()[0]).Keys(pattern: "RenraTia:sess-*:Student:*").Count();
        var before = StudentKeys();
        await host.SendAsync("http://student.renratia.test/brand", ("X-User-Name", "anonymous"));
        Assert.Equal(before, StudentKeys());
    }

    [Fact]
    public void Host_maps_to_portal_by_its_first_label()
    {
        Assert.Equal("Student", SessionPortals.ResolveFromHost("student.renratia.test"));
        Assert.Equal("Teacher", SessionPortals.ResolveFromHost(" TEACHER.RenraTia.Test "));
        Assert.Equal("Admin", SessionPortals.ResolveFromHost("www.renratia.test"));
        Assert.Equal("Admin", SessionPortals.ResolveFromHost("api.renratia.test"));
        // An empty host, an unknown first label and www all give Admin; a leading dot makes the
        // first label empty, so Admin as well.
        Assert.Equal("Admin", SessionPortals.ResolveFromHost(""));
        Assert.Equal("Admin", SessionPortals.ResolveFromHost(".teacher.renratia.test"));
    }
}

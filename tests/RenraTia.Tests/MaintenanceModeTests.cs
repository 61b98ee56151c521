/*
 * Job 1: maintenance mode, with the state stored through the host's distributed cache in Redis.
 */
using System.Text.Json;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.DependencyInjection;

namespace RenraTia.Tests;

/// <summary>
/// Each test starts its own host under a fresh Redis instance name and writes a maintenance state
/// through that host's IDistributedCache. It then sends requests as an outside caller via
/// X-Forwarded-For. The first test checks how the 503 is shaped for API paths and for pages; the
/// second walks through the cases that are let through.
/// </summary>
public class MaintenanceModeTests
{
    /// <summary>
    /// The five-minute expiry lets Redis drop the state by itself even though the tests never
    /// delete it.
    /// </summary>
    private static Task SetStateAsync(ExampleHost host, string state) =>
        host.Services.GetRequiredService<IDistributedCache>().SetStringAsync("RenraTia:Maintenance:State", state,
            new DistributedCacheEntryOptions { AbsoluteExpirationRelativeToNow = TimeSpan.FromMinutes(5) });

    /// <summary>
    /// Touching host.Services inside SetStateAsync is what starts the host, so the state is written
    /// through that host's own cache and prefix.
    /// </summary>
    private static async Task<ExampleHost> StartWithStateAsync(string state)
    {
        // An instance name of its own keeps this state away from every other host's requests.
        var host = new ExampleHost(("Redis:InstanceName", $"maint-{Guid.NewGuid():N}:"));
        await SetStateAsync(host, state);
        return host;
    }

    [Fact]
    public async Task Enabled_state_answers_503_as_json_for_api_and_as_html_page_otherwise()
    {
        using var host = await StartWithStateAsync("""{"Enabled":true,"Message":"Upgrading","ExpectedEnd":"02:00"}""");

        // A path under /api is expected to get JSON with error.message and error.expectedEnd, a
        // Retry-After of 300 seconds and no-store caching.
        var api = await host.SendAsync("/api/courses", ExampleHost.Outside);
        Assert.Equal(503, (int)api.StatusCode);
        Assert.Equal("300", api.Headers.GetValues("Retry-After").Single());
        Assert.StartsWith("no-store", api.Headers.CacheControl!.ToString());
        var error = JsonDocument.Parse(await api.Content.ReadAsStringAsync()).RootElement.GetProperty("error");
        Assert.Equal("Upgrading", error.GetProperty("message").GetString());
        Assert.Equal("02:00", error.GetProperty("expectedEnd").GetString());

        // Any other path gets an HTML page with the message in a paragraph and the expected end
        // shown as given.
        var page = await host.SendAsync("/", ExampleHost.Outside);
        Assert.Equal(503, (int)page.StatusCode);
        Assert.Equal("text/html", page.Content.Headers.ContentType!.MediaType);
        var html = await page.Content.ReadAsStringAsync();
        Assert.Contains("<p>Upgrading</p>", html);
        Assert.Contains("02:00", html);
    }

    [Fact]
    public async Task Exempt_paths_loopback_allowlisted_ips_admins_and_malformed_state_pass_through()
    {
        using var host = await StartWithStateAsync("""{"Enabled":true,"AllowedIps":"198.51.100.1, 203.0.113.7"}""");

        // /brand is blocked for the outside caller and /health is exempt. Loopback and the listed
        // address pass. A signed-in admin passes, but a teacher does not.
        Assert.Equal(503, (int)(await host.SendAsync("/brand", ExampleHost.Outside)).StatusCode);
        Assert.Equal(200, (int)(await host.SendAsync("/health", ExampleHost.Outside)).StatusCode);
        Assert.Equal(200, (int)(await host.SendAsync("/brand", ("X-Forwarded-For", "127.0.0.1"))).StatusCode);
        Assert.Equal(200, (int)(await host.SendAsync("/brand", ("X-Forwarded-For", "203.0.113.7"))).StatusCode);
        Assert.Equal(200, (int)(await host.SendAsync("/brand", [ExampleHost.Outside, .. ExampleHost.SignedIn(Guid.NewGuid(), "admin")])).StatusCode);
        Assert.Equal(503, (int)(await host.SendAsync("/brand", [ExampleHost.Outside, .. ExampleHost.SignedIn(Guid.NewGuid(), "teacher")])).StatusCode);

        // Truncated JSON must be ignored, so the request passes instead of being blocked.
        await SetStateAsync(host, "{\"Enabled\":tru");
        Assert.Equal(200, (int)(await host.SendAsync("/brand", ExampleHost.Outside)).StatusCode);
    }
}

/*
 * Test helper: the example host started in-process with extra settings, against the Redis that
 * .ci/run started (Redis__Configuration), and one call that sends a request with headers.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using StackExchange.Redis;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RenraTia.Tests;

public sealed class ExampleHost(params (string Key, string Value)[] settings) : WebApplicationFactory<Program>
{
    /// <summary>
    /// The test runner holds pool threads of its own, and RedisTenantBrandResolver blocks one for its
    /// bounded read while the Redis reply needs another: on two cores the pool starts with two.
    /// </summary>
    static ExampleHost() => ThreadPool.SetMinThreads(16, 16);

    /// <summary>The host with the example's own settings, shared by the tests that need no others.</summary>
    public static ExampleHost Shared { get; } = new();

    /// <summary>A caller outside this machine, as the local proxy forwards it.</summary>
    public static readonly (string, string) Outside = ("X-Forwarded-For", "203.0.113.9");

    public IDatabase Redis => Services.GetRequiredService<IConnectionMultiplexer>().GetDatabase();

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        foreach (var (key, value) in settings)
        {
            builder.UseSetting(key, value);
        }
    }

    public Task<HttpResponseMessage> SendAsync(string url, params (string Name, string Value)[] headers) =>
        SendAsync(HttpMethod.Get, url, headers);

    public async Task<HttpResponseMessage> SendAsync(HttpMethod method, string url, params (string Name, string Value)[] headers)
    {
        var request = new HttpRequestMessage(method, url);
        foreach (var (name, value) in headers)
        {
            request.Headers.Add(name, value);
        }

        return await CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false }).SendAsync(request);
    }

    public static (string, string)[] SignedIn(Guid user, string? roles = null, Guid? tenant = null, string? tenantName = null) =>
    [
        ("X-User-Id", user.ToString()), ("X-User-Name", "tester"), ("X-User-Roles", roles ?? ""),
        ("X-Tenant-Id", tenant?.ToString() ?? ""), ("X-Tenant-Name", tenantName ?? "")
    ];
}

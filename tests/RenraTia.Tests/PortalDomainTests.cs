/*
 * Job 11: portal URLs from the request's own host.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using RenraTia.Portals;

namespace RenraTia.Tests;

/// <summary>
/// One test reads /portals through the shared host with a full URL, so the request's own host and
/// scheme drive the answer. The other builds PortalDomainResolver directly on a DefaultHttpContext
/// with https and optional subdomain settings. It then checks the rules for base domain, URL and
/// current portal.
/// </summary>
public class PortalDomainTests
{
    private readonly ExampleHost host = ExampleHost.Shared;

    [Fact]
    public async Task Portal_urls_come_from_the_request_host()
    {
        // ops.renratia.test makes Ops current and renratia.test the base; "courses" gains a
        // leading slash, and the student portal is expected on the learn prefix over http.
        var response = await host.SendAsync("http://ops.renratia.test/portals?path=courses");
        var portals = JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;

        Assert.Equal("renratia.test", portals.GetProperty("baseDomain").GetString());
        var student = portals.GetProperty("kinds").GetProperty("Student");
        Assert.Equal("http://learn.renratia.test/courses", student.GetProperty("url").GetString());
        Assert.True(portals.GetProperty("kinds").GetProperty("Ops").GetProperty("isCurrent").GetBoolean());
        Assert.False(student.GetProperty("isCurrent").GetBoolean());
        // Five URLs, one for each PortalKind passed to GetUrls.
        Assert.Equal(5, portals.GetProperty("urls").GetArrayLength());
    }

    private static PortalDomainResolver Resolver(string host, params (string Kind, string Prefix)[] subdomains)
    {
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(
            subdomains.Select(s => KeyValuePair.Create($"RenraTia:Portal:Subdomains:{s.Kind}", (string?)s.Prefix))).Build();
        var context = new DefaultHttpContext();
        context.Request.Host = new HostString(host);
        context.Request.Scheme = "https";
        return new PortalDomainResolver(new HttpContextAccessor { HttpContext = context }, configuration);
    }

    [Fact]
    public void Base_domain_urls_and_prefixes_follow_the_rules()
    {
        // A known prefix in any case is cut off to give the base domain; "api" is not one, so the
        // whole host stays the base and Ops is not current.
        Assert.Equal("a.b", Resolver("TEACHER.a.b").BaseDomain);
        Assert.Equal("api.a.b", Resolver("api.a.b").BaseDomain);
        Assert.False(Resolver("api.a.b").IsCurrent(PortalKind.Ops));
        Assert.True(Resolver("WWW.a.b").IsCurrent(PortalKind.Official));

        // " .learn. " is expected to act as learn, and a blank Teacher setting as teacher. A blank
        // path becomes "/" and a query string is kept.
        var resolver = Resolver("learn.a.b", ("student", " .learn. "), ("Teacher", " "));
        Assert.Equal("https://learn.a.b/", resolver.GetUrl(PortalKind.Student, " "));
        Assert.Equal("https://teacher.a.b/courses", resolver.GetUrl(PortalKind.Teacher, "courses"));
        Assert.Equal("https://ops.a.b/x?y=1", resolver.GetUrl(PortalKind.Ops, "/x?y=1"));
        Assert.True(resolver.IsCurrent(PortalKind.Student));

        // The request port is carried into generated hosts and does not stop the first label from
        // matching Ops.
        var onPort = Resolver("ops.a.b:5080");
        Assert.Equal("https://teacher.a.b:5080/courses", onPort.GetUrl(PortalKind.Teacher, "courses"));
        Assert.True(onPort.IsCurrent(PortalKind.Ops));
    }
}

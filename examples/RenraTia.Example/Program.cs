/*
 * The example host: starts the library the way a platform web host does. ABP loads
 * RenraTiaRedisModule through ExampleModule; the sign-in stand-in signs requests in from headers;
 * the pipeline and endpoints join every part of the library.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authentication.OpenIdConnect;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.EntityFrameworkCore;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using RenraTia.AspNetCore;
using RenraTia.AspNetCore.Telemetry;
using RenraTia.Example;
using RenraTia.Portals;
using RenraTia.SignIn;
using Serilog;

// Builds the example web host in three stages. It registers services: logging with a trace id, the
// memory cache, telemetry, an optional SQLite DbContext and three authentication schemes. It then
// lets ABP load ExampleModule and initialize it on the built provider. Finally it orders the
// middleware and maps the library's endpoints plus three demo endpoints. The "Default" connection
// string is read once and decides both whether the DbContext is registered and which health form
// is mapped, so the two always match.
var builder = WebApplication.CreateBuilder(args);
var configuration = builder.Configuration;

builder.Services.AddSerilog(logger => logger
    .Enrich.With<RenraTiaTraceIdEnricher>()
    .WriteTo.Console(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {TraceId} {Message:lj}{NewLine}{Exception}"));
builder.Services.ReplaceConfiguration(configuration);
builder.Services.AddHttpContextAccessor();
builder.Services.AddDistributedMemoryCache();
builder.Services.AddRenraTiaTelemetry(configuration);

// A missing or blank value leaves the DbContext unregistered, and the plain health form is mapped
// further down.
var connectionString = configuration.GetConnectionString("Default");
if (!string.IsNullOrWhiteSpace(connectionString))
{
    builder.Services.AddDbContext<ExampleDbContext>(options => options.UseSqlite(connectionString));
}

// Requests are authenticated by the header scheme by default, sign-in writes the cookie, and a
// challenge goes to OpenID Connect, which is what /Account/Login triggers.
builder.Services
    .AddAuthentication(options =>
    {
        options.DefaultScheme = HeaderSignInHandler.SchemeName;
        options.DefaultSignInScheme = CookieAuthenticationDefaults.AuthenticationScheme;
        options.DefaultChallengeScheme = OpenIdConnectDefaults.AuthenticationScheme;
    })
    .AddScheme<AuthenticationSchemeOptions, HeaderSignInHandler>(HeaderSignInHandler.SchemeName, null)
    .AddCookie()
    .AddOpenIdConnect(options =>
    {
        options.StripTelemetryOnRedirect().ClientId = configuration["Oidc:ClientId"];
        // Because a configuration object is supplied, the challenge redirect is built from this
        // authorization endpoint without fetching provider metadata.
        options.Configuration = new OpenIdConnectConfiguration { AuthorizationEndpoint = configuration["Oidc:AuthorizationEndpoint"] };
    });

// The module must be added before Build so that its registrations reach the container, and
// InitializeAsync needs the built provider, so these three calls keep this order.
var abpApplication = await builder.Services.AddApplicationAsync<ExampleModule>();
var app = builder.Build();
await abpApplication.InitializeAsync(app.Services);

// Forwarded headers run first so that later middleware sees the X-Forwarded-For address as the
// caller; the tests use this to act as callers from outside the machine.
app.UseForwardedHeaders(new ForwardedHeadersOptions { ForwardedHeaders = ForwardedHeaders.All });
app.UseRenraTiaTraceId();
// Authentication comes before telemetry, maintenance mode and session activity, which the tests
// show using the signed-in user: span tags, admin bypass and heartbeats only for signed-in users.
app.UseAuthentication();
app.UseRenraTiaTelemetry();
app.UseRenraTiaMaintenanceMode();
app.UseRenraTiaSessionActivity();

app.MapRenraTiaTelemetry();
if (string.IsNullOrWhiteSpace(connectionString))
{
    app.MapRenraTiaHealth();
}
else
{
    app.MapRenraTiaHealth<ExampleDbContext>();
}

app.MapGet("/Account/Login", () => Results.Challenge(new AuthenticationProperties { RedirectUri = "/" }));
app.MapGet("/brand", (ITenantBrandResolver brands) => brands.Resolve("RenraTia"));
// With no query, path defaults to "/"; the answer lists every PortalKind with its subdomain, host,
// URL and current flag, plus GetUrls over all kinds.
app.MapGet("/portals", (IPortalDomainResolver portals, string path = "/") => new
{
    portals.CurrentHost,
    portals.BaseDomain,
    portals.Scheme,
    Kinds = Enum.GetValues<PortalKind>().ToDictionary(kind => kind.ToString(), kind => new
    {
        Subdomain = portals.GetSubdomain(kind),
        Host = portals.GetHost(kind),
        Url = portals.GetUrl(kind, path),
        IsCurrent = portals.IsCurrent(kind),
    }),
    Urls = portals.GetUrls(Enum.GetValues<PortalKind>(), path),
});

app.Run();

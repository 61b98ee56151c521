/*
 * Stands in for the platform's identity provider, which is not rebuilt: an authentication handler
 * that signs a request in from its headers. X-User-Id (a Guid) is required; X-User-Name,
 * X-User-Roles (comma-separated), X-Tenant-Id (a Guid) and X-Tenant-Name are optional. The claims
 * are the ones CurrentUser and CurrentTenant read. Without X-User-Id the request stays anonymous.
 */
using System.Security.Claims;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Volo.Abp.MultiTenancy;

namespace RenraTia.SignIn;

public class HeaderSignInHandler(IOptionsMonitor<AuthenticationSchemeOptions> options, ILoggerFactory logger, UrlEncoder encoder)
    : AuthenticationHandler<AuthenticationSchemeOptions>(options, logger, encoder)
{
    public const string SchemeName = "HeaderSignIn";

    protected override Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        var headers = Request.Headers;
        var userId = headers["X-User-Id"].ToString();
        if (string.IsNullOrEmpty(userId))
        {
            return Task.FromResult(AuthenticateResult.NoResult());
        }

        var claims = new List<Claim> { new(ClaimTypes.NameIdentifier, userId) };
        AddClaims(claims, ClaimTypes.Name, headers["X-User-Name"]);
        AddClaims(claims, ClaimTypes.Role, headers["X-User-Roles"]);
        AddClaims(claims, CurrentTenant.IdClaimType, headers["X-Tenant-Id"]);
        AddClaims(claims, CurrentTenant.NameClaimType, headers["X-Tenant-Name"]);

        var principal = new ClaimsPrincipal(new ClaimsIdentity(claims, SchemeName));
        return Task.FromResult(AuthenticateResult.Success(new AuthenticationTicket(principal, SchemeName)));
    }

    private static void AddClaims(List<Claim> claims, string type, string? values)
    {
        foreach (var value in (values ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            claims.Add(new Claim(type, value));
        }
    }
}

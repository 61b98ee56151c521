/*
 * Stands in for ABP's multi-tenancy package (Volo.Abp.MultiTenancy), which the registry does not
 * serve: the current tenant, read from the claims of the current request's signed-in user.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Volo.Abp.DependencyInjection;

namespace Volo.Abp.MultiTenancy;

public interface ICurrentTenant
{
    Guid? Id { get; }

    string? Name { get; }
}

public class CurrentTenant(IHttpContextAccessor httpContextAccessor) : ICurrentTenant, ITransientDependency
{
    public const string IdClaimType = "tenantid";
    public const string NameClaimType = "tenantname";

    private ClaimsPrincipal? User => httpContextAccessor.HttpContext?.User;

    public Guid? Id => Guid.TryParse(User?.FindFirst(IdClaimType)?.Value, out var id) ? id : null;

    public string? Name => User?.FindFirst(NameClaimType)?.Value;
}

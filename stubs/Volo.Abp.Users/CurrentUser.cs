/*
 * Stands in for ABP's current-user service (Volo.Abp.Users), which the registry does not serve:
 * the id (name-identifier claim, a Guid) and name (name claim) of the current request's user.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Volo.Abp.DependencyInjection;

namespace Volo.Abp.Users;

public interface ICurrentUser
{
    Guid? Id { get; }

    bool IsAuthenticated { get; }

    string? UserName { get; }
}

public class CurrentUser(IHttpContextAccessor httpContextAccessor) : ICurrentUser, ITransientDependency
{
    private ClaimsPrincipal? User => httpContextAccessor.HttpContext?.User;

    public Guid? Id => Guid.TryParse(User?.FindFirst(ClaimTypes.NameIdentifier)?.Value, out var id) ? id : null;

    public bool IsAuthenticated => Id.HasValue;

    public string? UserName => User?.FindFirst(ClaimTypes.Name)?.Value;
}

/*
 * Declares a contract that resolves the brand name for the current request, falling back to the
 * caller's default when no source yields one.
 */
namespace RenraTia.AspNetCore;

public interface ITenantBrandResolver
{
    /// <summary>
    /// 按"三级优先"解析品牌名；任一环节取到就返回，全部空返回 <paramref name="defaultBrand"/>。
    ///
    /// 优先级：
    ///   1) ABP <c>ICurrentTenant</c> — 登录态下的真实租户
    ///   2) HttpContext.Request.Host.Host — 二级域名（.teacher. / .官网. / .student.）
    ///   3) ?tenant= query 参数 — 租户解析中间件未命中时的兜底
    /// </summary>
    string Resolve(string defaultBrand);
}

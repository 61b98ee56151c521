/*
 * Adds one chainable call to OpenIdConnectOptions that switches off the handler's client telemetry
 * parameters.
 */
using Microsoft.AspNetCore.Authentication.OpenIdConnect;

namespace RenraTia.AspNetCore;

/// <summary>
/// OIDC 选项的便捷配置扩展。
/// </summary>
public static class OpenIdConnectTelemetryExtensions
{
    /// <summary>
    /// 关闭 OIDC 处理器发往 IDP 的请求里附带的客户端环境参数（x-client-*），返回同一个选项对象便于链式调用。
    /// </summary>
    public static OpenIdConnectOptions StripTelemetryOnRedirect(this OpenIdConnectOptions options)
    {
        // The flag is set on the passed instance itself, so it takes effect whether or not the
        // return value is used.
        options.DisableTelemetry = true;
        return options;
    }
}

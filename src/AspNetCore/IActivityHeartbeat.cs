/*
 * Declares a contract for refreshing a signed-in user's heartbeat per portal, optionally at a
 * given UTC time.
 */
namespace RenraTia.AspNetCore;

public interface IActivityHeartbeat
{
    /// <summary>
    /// 刷新登录用户心跳缓存；<paramref name="userKey"/> 可以是用户 Id、GUID 或 UserName，具体归一化交给平台层。
    /// </summary>
    Task TouchAsync(string portal, string userKey, DateTime? whenUtc = null);
}

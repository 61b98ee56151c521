/*
 * The portals a session heartbeat is recorded under; SessionPortals uses the member names.
 */
namespace RenraTia.AspNetCore;

/// <summary>会话心跳的门户分区。</summary>
public enum SessionPortal
{
    Admin,
    Teacher,
    Student,
}

/*
 * Numbers the portals from 1, so the default value 0 matches no member.
 */
namespace RenraTia.Portals;

/// <summary>四门户 + 登录落地 host</summary>
public enum PortalKind
{
    Ops = 1,
    Teacher = 2,
    Student = 3,
    Official = 4,
    Auth = 5,
}

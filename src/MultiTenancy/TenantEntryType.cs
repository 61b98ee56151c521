/*
 * The kinds of tenant entry that a host's first label can name.
 */
namespace RenraTia.MultiTenancy;

/// <summary>租户入口类型：官网 / 教师端 / 学生端。</summary>
public enum TenantEntryType
{
    Official,
    Teacher,
    Student,
}

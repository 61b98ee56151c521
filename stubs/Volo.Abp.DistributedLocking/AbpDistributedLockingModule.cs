/*
 * Stands in for ABP's distributed locking package (Volo.Abp.DistributedLocking), which the
 * registry does not serve: the module and lock types RenraTiaRedisModule names, with no members
 * since the code calls none. Loading this module also registers CurrentUser and CurrentTenant,
 * which live in this assembly, through ABP's conventional registration.
 */
using Volo.Abp.Modularity;

namespace Volo.Abp.DistributedLocking;

public interface IAbpDistributedLock
{
}

public class LocalAbpDistributedLock : IAbpDistributedLock
{
}

public class AbpDistributedLockingModule : AbpModule
{
}

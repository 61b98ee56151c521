/*
 * The example host's ABP module: depending on RenraTiaRedisModule loads the library's module, its
 * stand-in dependencies and their conventional registrations.
 */
using RenraTia.AspNetCore;
using Volo.Abp.Modularity;

namespace RenraTia.Example;

[DependsOn(typeof(RenraTiaRedisModule))]
public class ExampleModule : AbpModule
{
}

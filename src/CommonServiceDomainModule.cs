/*
 * A module that pulls in the domain-driven design base module.
 */
using Volo.Abp.Domain;
using Volo.Abp.Modularity;

namespace Sylavex.CommonService;

[DependsOn(typeof(AbpDddDomainModule))]
public class CommonServiceDomainModule : AbpModule { }

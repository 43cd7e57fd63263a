/*
 * Wires the application layer into ABP. It depends on the domain, contracts, Identity, permission,
 * tenant-management and AutoMapper modules, then registers object mapping, Keycloak client options
 * and distributed entity events.
 */
using Microsoft.Extensions.DependencyInjection;
using Sylavex.CommonService.Keycloaks;
using Sylavex.CommonService.UserAndOrgs;
using Volo.Abp.Application;
using Volo.Abp.AutoMapper;
using Volo.Abp.Domain.Entities.Events.Distributed;
using Volo.Abp.Identity;
using Volo.Abp.Identity.EntityFrameworkCore;
using Volo.Abp.Modularity;
using Volo.Abp.PermissionManagement.Identity;
using Volo.Abp.TenantManagement;

namespace Sylavex.CommonService;

[DependsOn(
    typeof(CommonServiceDomainModule),
    typeof(CommonServiceApplicationContractsModule),
    typeof(AbpDddApplicationModule),
    typeof(AbpIdentityEntityFrameworkCoreModule),
    typeof(AbpIdentityApplicationModule),
    typeof(AbpPermissionManagementDomainIdentityModule),
    typeof(AbpTenantManagementHttpApiModule),
    typeof(AbpAutoMapperModule)
)]
public class CommonServiceApplicationModule : AbpModule
{
    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        context.Services.AddAutoMapperObjectMapper<CommonServiceApplicationModule>();
        // Keycloak client options are bound from the "Keycloak" configuration section.
        Configure<KeycloakClientOptions>(context.Services.GetConfiguration().GetSection("Keycloak"));
        Configure<AbpAutoMapperOptions>(options =>
        {
            // Loads the AutoMapper profiles in this assembly. With validate false, unmapped
            // destination members are not reported at startup.
            options.AddMaps<CommonServiceApplicationModule>(validate: false);
        });
        
        Configure<AbpDistributedEntityEventOptions>(options =>
        {
            // UserAndOrg changes are published as distributed events and converted to
            // UserAndOrgEto through the profile's mapping.
            options.AutoEventSelectors.Add<UserAndOrg>();
            options.EtoMappings.Add<UserAndOrg, UserAndOrgEto>();
        });
    }
}

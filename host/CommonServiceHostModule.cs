using Microsoft.AspNetCore.Authentication.JwtBearer;
using Sylavex.CommonService.EntityFrameworkCore;
using Volo.Abp.AspNetCore.Mvc;
using Volo.Abp.BlobStoring;
using Volo.Abp.EventBus.RabbitMq;
using Volo.Abp.Modularity;

namespace Sylavex.CommonService;

/// <summary>
/// The service with its data layer, its HTTP API, sign-in by the sign-in server's tokens and its
/// events on the RabbitMQ broker.
/// </summary>
[DependsOn(typeof(CommonServiceApplicationModule), typeof(CommonServiceEntityFrameworkCoreModule), typeof(AbpAspNetCoreMvcModule), typeof(AbpEventBusRabbitMqModule))]
public class CommonServiceHostModule : AbpModule
{
    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        var configuration = context.Services.GetConfiguration();
        Configure<AbpBlobStoringOptions>(configuration.GetSection("BlobStoring"));
        context.Services.AddAuthentication(JwtBearerDefaults.AuthenticationScheme).AddJwtBearer(options =>
        {
            options.Authority = configuration["AuthServer:Authority"];
            options.Audience = configuration["AuthServer:Audience"];
            options.RequireHttpsMetadata = false;
            options.MapInboundClaims = false;
        });
    }
}

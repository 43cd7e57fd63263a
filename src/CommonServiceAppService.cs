/*
 * Gives derived application services a shared setup: localized texts come from
 * CommonServiceResource and object mapping uses this module's AutoMapper context.
 */
using Sylavex.CommonService.Localization;
using Volo.Abp.Application.Services;

namespace Sylavex.CommonService;

/* Inherit your application services from this class.
 */
public abstract class CommonServiceAppService : ApplicationService
{
    protected CommonServiceAppService()
    {
        LocalizationResource = typeof(CommonServiceResource);
        ObjectMapperContext = typeof(CommonServiceApplicationModule);
    }
}

/*
 * Creates an organization from a user-and-organization event and then announces it on the
 * distributed bus, but only when the event's generation flag is false; events with the flag set
 * are ignored. The creation and the announcement share one unit of work. The announcement is
 * published through the outbox and held until that unit completes, so it goes out only with the
 * created organization.
 */
using System;
using Sylavex.CommonService.Organizations;
using Sylavex.CommonService.Organizations.Dtos;
using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;
using Volo.Abp.EventBus.Distributed;
using Volo.Abp.Uow;
using Volo.Abp.ObjectMapping;
using Sylavex.CommonService.UserAndOrgs;

namespace Sylavex.CommonService
{
    public class OldOrgHandler : IDistributedEventHandler<UserAndOrgEto>, ITransientDependency
    {
        private readonly IObjectMapper _objectMapper;
        private readonly IDistributedEventBus _distributedEventBus;
        private readonly IOrganizationAppService _organizationAppService;

        public OldOrgHandler(IObjectMapper objectMapper, IDistributedEventBus distributedEventBus, IOrganizationAppService organizationAppService)
        {
            _objectMapper = objectMapper;
            _distributedEventBus = distributedEventBus;
            _organizationAppService = organizationAppService;
        }

        /// <summary>
        /// Wraps the handler in a unit of work, which the deferred outbox publish below is tied to.
        /// </summary>
        [UnitOfWork]
        public async Task HandleEventAsync(UserAndOrgEto eventData)
        {
            if (!eventData.FlagOrganizationGen)
            {
                // 映射为组织创建输入
                CreateUpdateOrganizationDto dto = new CreateUpdateOrganizationDto
                {
                    Name = eventData.OrganizationNameShort,
                    Pid = eventData.UpperOrganizationID,
                    CategoryId = 3,
                    Enabled = true
                };

                // 创建组织
                try
                {
                    // The new organization's parent comes from the event's upper organization ID,
                    // and its short name becomes the organization name.
                    var organizationOutputDto = await _organizationAppService.CreateOrganizationAsync(dto).ConfigureAwait(false);

                    // Id, Name and CascadeId come from the service's output, not the input dto, so
                    // any values the service assigns are what gets announced.
                    await _distributedEventBus.PublishAsync(new OrganizationCreateEto
                    {
                        OrgId = organizationOutputDto.Id,
                        OrgName = organizationOutputDto.Name,
                        CascadeId = organizationOutputDto.CascadeId
                    }, onUnitOfWorkComplete: true, useOutbox: true).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    // Rethrown, so the unit of work is not committed and the bus sees the failure.
                    Console.WriteLine("处理失败: " + ex.Message);
                    throw;
                }

            }
        }
    }
}

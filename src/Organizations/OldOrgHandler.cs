/*
 * Turns a user-and-organization message into a new enabled organization and then announces it.
 * HandleEventAsync builds a create DTO from the message's short name and upper organization id,
 * passes it to the organization app service, and publishes the stored record's id, name and
 * cascade id as an OrganizationCreateEto on the distributed bus.
 */
using Sylavex.CommonService.Organizations.Dtos;
using Sylavex.CommonService.UserAndOrgs;
using System;
using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;
using Volo.Abp.EventBus.Distributed;
using Volo.Abp.ObjectMapping;
using Volo.Abp.Uow;

namespace Sylavex.CommonService.Organizations
{
    /// <summary>
    /// Handles UserAndOrgEto like Sylavex.CommonService.OldOrgHandler, which the bus calls instead:
    /// this one is not registered. Only messages whose FlagOrganizationGen is false lead to an
    /// organization being created.
    /// </summary>
    [DisableConventionalRegistration]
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
        /// The create and the publish run in one unit of work; if CreateOrganizationAsync throws,
        /// no event is published.
        /// </summary>
        [UnitOfWork]
        public async Task HandleEventAsync(UserAndOrgEto eventData)
        {
            if (!eventData.FlagOrganizationGen)
            {
                var org = new CreateUpdateOrganizationDto();
                org.Name = eventData.OrganizationNameShort;
                org.Pid = eventData.UpperOrganizationID;
                // The category is fixed at 3 for every organization created here, whatever the
                // message carries.
                org.CategoryId = 3;
                org.Enabled = true;
                var result = await _organizationAppService.CreateOrganizationAsync(org).ConfigureAwait(false);
                // The event takes its id, name and cascade id from the service's result, not from
                // the input DTO.
                await _distributedEventBus.PublishAsync(new OrganizationCreateEto
                {
                    OrgId = result.Id,
                    OrgName = result.Name,
                    CascadeId = result.CascadeId
                }).ConfigureAwait(false); //发送组织创建事件
            }
        }
    }
}

/*
 * Handles an OrganizationCreateEto by finding the user-and-org row whose short name equals the new
 * organization's name, storing its organization and cascade IDs and flagging the organization as
 * generated. It pairs with NewUserHandler: whichever event is handled second sees both flags set,
 * inserts the user-organization link and publishes a cascade-ID event for the project or section.
 * An event with no matching row is ignored.
 */
using System;
using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;
using Volo.Abp.EventBus;
using Volo.Abp.EventBus.Distributed;
using Sylavex.CommonService.Organizations;
using System.Linq;
using Sylavex.CommonService.UserAndOrgs;
using Sylavex.CommonService.Users;
using Sylavex.WaterSupervision.Projects;
using Sylavex.WaterSupervision.Sections;
using Volo.Abp.Uow;

namespace Sylavex.CommonService.UserAndOrgs;

public class NewOrgHandler : IDistributedEventHandler<OrganizationCreateEto>, ITransientDependency
{
    private readonly IDistributedEventBus _distributedEventBus;
    private readonly IUserAndOrgRepository _userAndOrgRepository;
    private readonly IUserOrganizationRepository _userOrganizationRepository;

    public NewOrgHandler(IDistributedEventBus distributedEventBus, IUserAndOrgRepository userAndOrgRepository, IUserOrganizationRepository userOrganizationRepository)
    {
        _distributedEventBus = distributedEventBus;
        _userAndOrgRepository = userAndOrgRepository;
        _userOrganizationRepository = userOrganizationRepository;
    }

    [UnitOfWork]
    public async Task HandleEventAsync(OrganizationCreateEto eventData)
    {
        var items = await _userAndOrgRepository.GetListAsync(x => x.OrganizationNameShort == eventData.OrgName).ConfigureAwait(false);
        var item = items.FirstOrDefault();
        if (item != null)
        {
            item.OrganizationID = eventData.OrgId;
            item.CascadeId = eventData.CascadeId;
            item.FlagOrganizationGen = true;

            await _userAndOrgRepository.UpdateAsync(item).ConfigureAwait(false);
            // This branch runs only if the user side is done, so UserID and OrganizationID are
            // both set and the Guid casts hold. If the user event arrives later, NewUserHandler
            // does this step.
            if (item.FlagUserGen == true)
            {
                await _userOrganizationRepository.InsertAsync(new UserOrganization(null, (Guid)item.UserID, (Guid)item.OrganizationID)).ConfigureAwait(false);
                // UserName holds the project or section number, which is why it is sent as the
                // number. Other organization types get the link but no event.
                if (item.OrganizationType == "项目用户")
                {
                    // In ABP the two true arguments publish on unit-of-work completion and through
                    // the outbox, so nothing is sent if the update rolls back.
                    await _distributedEventBus.PublishAsync(new SetProjectCascadedIdEto
                    {
                        ProjectNumber = item.UserName,
                        CascadeId = item.CascadeId
                    }, true, true).ConfigureAwait(false);
                }
                else if (item.OrganizationType == "标段用户")
                {
                    await _distributedEventBus.PublishAsync(new SetSectionCascadedIdEto
                    {
                        SectionNumber = item.UserName, CascadeId = item.CascadeId
                    }, true, true).ConfigureAwait(false);
                }
            }
        }
    }
}

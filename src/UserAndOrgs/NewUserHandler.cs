/*
 * Handles a UserCreateEto by finding the user-and-org row with the same user name, storing the new
 * user's ID and flagging the user as generated. It mirrors NewOrgHandler so the two creation
 * events can arrive in either order: the handler that runs once both flags are true creates the
 * user-organization link and the cascade-ID event.
 */
using System;
using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;
using Volo.Abp.EventBus;
using Volo.Abp.EventBus.Distributed;
using System.Linq;
using Sylavex.CommonService.Users;
using Sylavex.CommonService.UserAndOrgs;
using Sylavex.WaterSupervision.Projects;
using Sylavex.WaterSupervision.Sections;
using Volo.Abp.Uow;

namespace Sylavex.CommonService.UserAndOrgs;

public class NewUserHandler : IDistributedEventHandler<UserCreateEto>, ITransientDependency
{
    private readonly IDistributedEventBus _distributedEventBus;
    private readonly IUserAndOrgRepository _userAndOrgRepository;
    private readonly IUserOrganizationRepository _userOrganizationRepository;

    public NewUserHandler(IDistributedEventBus distributedEventBus, IUserAndOrgRepository userAndOrgRepository, IUserOrganizationRepository userOrganizationRepository)
    {
        _distributedEventBus = distributedEventBus;
        _userAndOrgRepository = userAndOrgRepository;
        _userOrganizationRepository = userOrganizationRepository;
    }

    [UnitOfWork]
    public async Task HandleEventAsync(UserCreateEto eventData)
    {
        // Rows are matched on UserName, which the add handlers set to the project or section
        // number. An event with no match is ignored.
        var items = await _userAndOrgRepository.GetListAsync(x => x.UserName == eventData.UserName).ConfigureAwait(false);
        var item = items.FirstOrDefault();
        if (item != null)
        {
            item.UserID = eventData.UserId;
            item.FlagUserGen = true;

            await _userAndOrgRepository.UpdateAsync(item).ConfigureAwait(false);
            // The CascadeId published here is the one NewOrgHandler stored earlier, since this
            // branch runs only after the organization flag has been set.
            if (item.FlagOrganizationGen == true)
            {
                await _userOrganizationRepository.InsertAsync(new UserOrganization(null, (Guid)item.UserID, (Guid)item.OrganizationID)).ConfigureAwait(false);
                if (item.OrganizationType == "项目用户")
                {
                    await _distributedEventBus.PublishAsync(new SetProjectCascadedIdEto
                    {
                        ProjectNumber = item.UserName, CascadeId = item.CascadeId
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

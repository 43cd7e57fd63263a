/*
 * When a UserAndOrg entity is created, this handler reloads it by ID. If it names a parent by
 * short name but has no parent ID, the ID is filled from the first row with that short name, and
 * the row is saved only when an ID results.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Entities.Events.Distributed;
using Volo.Abp.EventBus;
using Volo.Abp.EventBus.Distributed;
using Sylavex.CommonService.UserAndOrgs;
using Sylavex.CommonService.Users;
using Sylavex.WaterSupervision.Projects;
using Sylavex.WaterSupervision.Sections;
using Sylavex.CommonService.UserAndOrgs.Dtos;
using Sylavex.CommonService.Organizations;
using Sylavex.ClassLibrary;
using Volo.Abp.ObjectMapping;
using Volo.Abp.Uow;

namespace Sylavex.CommonService.UserAndOrgs;

public class UpperOrgNewUserAndOrgHandler : IDistributedEventHandler<EntityCreatedEto<UserAndOrgEto>>, ITransientDependency
{
    private readonly IUserAndOrgRepository _userAndOrgRepository;

    public UpperOrgNewUserAndOrgHandler(IUserAndOrgRepository userAndOrgRepository)
    {
        _userAndOrgRepository = userAndOrgRepository;
    }

    [UnitOfWork]
    public async Task HandleEventAsync(EntityCreatedEto<UserAndOrgEto> eventData)
    {
        var item = await _userAndOrgRepository.GetAsync(eventData.Entity.Id).ConfigureAwait(false);
        if (item != null && !string.IsNullOrEmpty(item.UpperOrganizationNameShort))
        {
            // An ID that is already present is not looked up again, but the row still passes
            // through UpdateAsync below.
            if (item.UpperOrganizationID == null)
            {
                var uppers = await _userAndOrgRepository.GetListAsync(x => x.OrganizationNameShort == item.UpperOrganizationNameShort).ConfigureAwait(false);
                var upper = uppers.FirstOrDefault();
                if (upper != null) item.UpperOrganizationID = upper.OrganizationID;
            }
            // If no parent row exists or it has no OrganizationID yet, the row is left as it is
            // and no error is raised.
            if (item.UpperOrganizationID != null)
            {
                await _userAndOrgRepository.UpdateAsync(item).ConfigureAwait(false);
            }
        }
    }
}

/*
 * Handles an AddProjectUserOrgEto by building a user-and-organization row for a project and
 * inserting it only once a parent organization ID can be found. The DTO is filled from the event
 * plus fixed values, mapped to a UserAndOrg entity, and then the parent is looked up by short name
 * to supply UpperOrganizationID.
 */
using System;
using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;
using Sylavex.WaterSupervision.Projects;
using Volo.Abp.EventBus.Distributed;
using Sylavex.CommonService.UserAndOrgs.Dtos;
using Sylavex.ClassLibrary;
using Sylavex.CommonService.UserAndOrgs;
using Volo.Abp.ObjectMapping;
using Volo.Abp.Uow;
using System.Linq;

namespace Sylavex.CommonService.UserAndOrgs;

public class AddProjectHandler : IDistributedEventHandler<AddProjectUserOrgEto>, ITransientDependency
{
    private readonly IObjectMapper _objectMapper;
    private readonly IDistributedEventBus _distributedEventBus;
    private readonly IUserAndOrgRepository _userAndOrgRepository;

    public AddProjectHandler(IObjectMapper objectMapper, IDistributedEventBus distributedEventBus, IUserAndOrgRepository userAndOrgRepository)
    {
        _objectMapper = objectMapper;
        _distributedEventBus = distributedEventBus;
        _userAndOrgRepository = userAndOrgRepository;
    }

    [UnitOfWork]
    public async Task HandleEventAsync(AddProjectUserOrgEto eventData)
    {
        try
        {
            // The project number becomes the user name, the short organization name, the password
            // seed and the e-mail local part, so later handlers matching on either name find this
            // row.
            var dto = new CreateUpdateUserAndOrgDto
            {
                UserName = eventData.ProjectNumber,
                PasswordInit = SylavexClassLibrary.GenUserPassword(eventData.ProjectNumber),
                OrganizationNameShort = eventData.ProjectNumber,
                OrganizationName = eventData.ProjectNameShort,
                OrganizationType = "项目用户",
                PhoneNumber = "13600000000",
                Email = $"{eventData.ProjectNumber}@mail.example",
                RoleNames = "建管-项目用户",
                RoleID = new Guid("3a114f3b-2682-8707-7f1f-b057c014adee")
            };

            // For the literal checked here, the parent is the text before the first '/', so "A/B"
            // gives "A" and a string with no '/' is used whole; a null OwnerCompanyInformation
            // throws.
            if (eventData.WaterManagementInformationShort == "市")
                dto.UpperOrganizationNameShort = eventData.OwnerCompanyInformation.Split('/')[0];
            else
                dto.UpperOrganizationNameShort = eventData.WaterManagementInformationShort;

            var item = _objectMapper.Map<CreateUpdateUserAndOrgDto, UserAndOrg>(dto);

            var uppers = await _userAndOrgRepository.GetListAsync(x => x.OrganizationNameShort == item.UpperOrganizationNameShort).ConfigureAwait(false);
            var upper = uppers.FirstOrDefault();
            // A mapped parent ID is kept. If there is no parent, or the parent's OrganizationID is
            // still null, nothing is inserted and the event completes without error.
            if (item.UpperOrganizationID == null && upper != null)
            {
                item.UpperOrganizationID = upper.OrganizationID;
            }
            if (item.UpperOrganizationID != null)
                await _userAndOrgRepository.InsertAsync(item).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Failures are written to the console and rethrown, so the event bus sees the event as
            // failed.
            Console.WriteLine("处理失败: " + ex.Message);
            throw;
        }
    }
}

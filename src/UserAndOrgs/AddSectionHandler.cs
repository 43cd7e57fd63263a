/*
 * Handles an AddSectionUserOrgEto much as projects are handled. It builds a user-and-organization
 * row keyed on the section number, names the project number as its parent short name, resolves
 * that parent's OrganizationID and inserts the row only if an ID was found.
 */
using System;
using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;
using Sylavex.WaterSupervision.Sections;
using Volo.Abp.EventBus.Distributed;
using Sylavex.CommonService.UserAndOrgs.Dtos;
using Sylavex.ClassLibrary;
using Sylavex.CommonService.UserAndOrgs;
using Volo.Abp.ObjectMapping;
using Volo.Abp.Uow;
using System.Linq;

namespace Sylavex.CommonService.UserAndOrgs;

public class AddSectionHandler : IDistributedEventHandler<AddSectionUserOrgEto>, ITransientDependency
{
    private readonly IObjectMapper _objectMapper;
    private readonly IUserAndOrgRepository _userAndOrgRepository;

    public AddSectionHandler(IObjectMapper objectMapper, IUserAndOrgRepository userAndOrgRepository)
    {
        _objectMapper = objectMapper;
        _userAndOrgRepository = userAndOrgRepository;
    }

    [UnitOfWork]
    public async Task HandleEventAsync(AddSectionUserOrgEto eventData)
    {
        try
        {
            // OrganizationType must equal the literal that NewOrgHandler and NewUserHandler
            // compare against, or no section cascade event is ever published for this row.
            var dto = new CreateUpdateUserAndOrgDto
            {
                UserName = eventData.SectionNumber,
                PasswordInit = SylavexClassLibrary.GenUserPassword(eventData.SectionNumber),
                OrganizationNameShort = eventData.SectionNumber,
                OrganizationName = eventData.FullSectionNameShortProjectNameShort,
                UpperOrganizationNameShort = eventData.ProjectNumber,
                PhoneNumber = "13600000000",
                Email = $"{eventData.SectionNumber}@mail.example",
                OrganizationType = "标段用户",
                RoleNames = "建管-标段用户",
                RoleID = new Guid("3a11573d-640a-c403-f687-68172d430d7c")
            };

            var item = _objectMapper.Map<CreateUpdateUserAndOrgDto, UserAndOrg>(dto);
            // The parent is the project's row, whose short name is the project number. Only the
            // first match is used, and if that row has no OrganizationID yet, nothing is inserted
            // and no error is raised.
            var uppers = await _userAndOrgRepository.GetListAsync(x => x.OrganizationNameShort == item.UpperOrganizationNameShort).ConfigureAwait(false);
            var upper = uppers.FirstOrDefault();
            if (item.UpperOrganizationID == null && upper != null)
            {
                item.UpperOrganizationID = upper.OrganizationID;
            }
            if (item.UpperOrganizationID != null) await _userAndOrgRepository.InsertAsync(item).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Errors are logged and rethrown, so the event counts as failed.
            Console.WriteLine("处理失败: " + ex.Message);
            throw;
        }
    }
}

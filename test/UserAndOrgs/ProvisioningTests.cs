/*
 * Checks the handlers that turn distributed events into users, organisations, user-organisation
 * links and bookkeeping rows. Each test publishes an event on the bus, lets the handlers run, then
 * reads the database in fresh units of work and the events caught by a recorder. Upper
 * organisations are prepared by hand as an organisation plus a finished row that names it. A
 * project or section event then builds a user with a role, a child organisation under the upper
 * one and a link between them, and sends the new cascade id back. A half that fails can be
 * completed by a later event, and the link is made once both halves are done.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Sylavex.CommonService.EntityFrameworkCore;
using Sylavex.CommonService.Organizations;
using Sylavex.CommonService.Organizations.Dtos;
using Sylavex.CommonService.UserAndOrgs;
using Sylavex.CommonService.Users;
using Sylavex.WaterSupervision.Hazards;
using Sylavex.WaterSupervision.Projects;
using Sylavex.WaterSupervision.Sections;
using Volo.Abp.DependencyInjection;
using Volo.Abp.EventBus.Distributed;
using Volo.Abp.Identity;
using Xunit;

namespace Sylavex.CommonService.Tests.UserAndOrgs;

/// <summary>Records the events the service sends to the other services.</summary>
public class SentEvents : List<object>, ISingletonDependency { }

/// <summary>
/// Handles the four outgoing event types and appends each to the shared singleton list; the lock
/// guards the list if handlers run at the same time.
/// </summary>
public class SentEventRecorder(SentEvents sent) : ITransientDependency,
    IDistributedEventHandler<SetProjectCascadedIdEto>, IDistributedEventHandler<SetSectionCascadedIdEto>,
    IDistributedEventHandler<UserCreateEto>, IDistributedEventHandler<OrganizationCreateEto>
{
    public Task HandleEventAsync(SetProjectCascadedIdEto eventData) => Record(eventData);
    public Task HandleEventAsync(SetSectionCascadedIdEto eventData) => Record(eventData);
    public Task HandleEventAsync(UserCreateEto eventData) => Record(eventData);
    public Task HandleEventAsync(OrganizationCreateEto eventData) => Record(eventData);

    private Task Record(object eventData)
    {
        lock (sent) sent.Add(eventData);
        return Task.CompletedTask;
    }
}

public class ProvisioningTests : CommonServiceTestBase
{
    private Task PublishAsync<T>(T eventData) where T : class => GetService<IDistributedEventBus>().PublishAsync(eventData);
    /// <summary>
    /// Reads the recorder's list from the root provider, where the singleton is shared by every
    /// scope, filtered to one event type.
    /// </summary>
    private List<T> Sent<T>() => App.ServiceProvider.GetRequiredService<SentEvents>().OfType<T>().ToList();

    private Task<List<UserAndOrg>> RowsAsync() => WithUnitOfWorkAsync(sp => sp.GetRequiredService<IUserAndOrgRepository>().GetListAsync());

    private Task<IdentityUser> UserAsync(string userName) =>
        WithUnitOfWorkAsync(async sp => await sp.GetRequiredService<IdentityUserManager>().FindByNameAsync(userName));

    private async Task<Organization> OrgAsync(string name) =>
        (await WithUnitOfWorkAsync(sp => sp.GetRequiredService<IOrganizationRepository>().GetListAsync(x => x.Name == name))).SingleOrDefault();

    /// <summary>An organisation, and a done UserAndOrg row naming it, put into the database by hand.</summary>
    private async Task<OrganizationDto> UpperAsync(string name, bool withId = true)
    {
        // The organisation's name gets a suffix while the row carries the bare name, so lookups by
        // the bare name find the row and not the organisation.
        var org = await GetService<IOrganizationAppService>().CreateAsync(new CreateUpdateOrganizationDto { Name = name + "局" });
        // With withId false the row has no organisation id, as a row does before its upper
        // organisation exists.
        Guid? orgId = withId ? org.Id : null;
        await WithUnitOfWorkAsync(sp => sp.GetRequiredService<CommonServiceDbContext>().Database.ExecuteSqlInterpolatedAsync(
            $"INSERT INTO UserAndOrgs (Id, OrganizationNameShort, OrganizationID, FlagUserGen, FlagOrganizationGen, FlagKeycloakUserGen) VALUES ({Guid.NewGuid()}, {name}, {orgId}, 1, 1, 0)"));
        return org;
    }

    private static AddProjectUserOrgEto Project(string number, string water, string owner) =>
        new() { ProjectNumber = number, ProjectNameShort = number + "项目", WaterManagementInformationShort = water, OwnerCompanyInformation = owner };

    [Fact]
    public async Task A_project_and_its_section_end_in_users_organisations_links_and_cascade_ids()
    {
        var owner = await UpperAsync("Owner");
        // With the water short name "市", the upper organisation is taken from the owner
        // information "Owner/Dept", matched to the row named Owner.
        await PublishAsync(Project("P001", "市", "Owner/Dept"));

        var user = await UserAsync("P001");
        Assert.Equal(["建管-项目用户"], await GetService<IdentityUserManager>().GetRolesAsync(user));
        var org = await OrgAsync("P001");
        // The project's organisation is the first child of the upper one, so its cascade id is the
        // owner's plus "0001.", and its category is 3.
        Assert.Equal((owner.Id, owner.CascadeId + "0001.", (short)3), (org.Pid, org.CascadeId, org.CategoryId));
        var row = (await RowsAsync()).Single(x => x.UserName == "P001");
        Assert.Equal((owner.Id, user.Id, org.Id, true, true), (row.UpperOrganizationID, row.UserID, row.OrganizationID, row.FlagUserGen, row.FlagOrganizationGen));
        var link = Assert.Single(await WithUnitOfWorkAsync(sp => sp.GetRequiredService<IUserOrganizationRepository>().GetListAsync()));
        Assert.Equal((user.Id, org.Id), (link.UserId, link.OrganizationId));
        var sent = Assert.Single(Sent<SetProjectCascadedIdEto>());
        // The cascade id sent back is the one stored on the new organisation.
        Assert.Equal(("P001", org.CascadeId), (sent.ProjectNumber, sent.CascadeId));

        await PublishAsync(new AddSectionUserOrgEto { SectionNumber = "S001", ProjectNumber = "P001", FullSectionNameShortProjectNameShort = "一标" });
        // A section goes under its project's organisation and sends its own cascade id.
        Assert.Equal(org.Id, (await OrgAsync("S001")).Pid);
        Assert.Equal(["建管-标段用户"], await GetService<IdentityUserManager>().GetRolesAsync(await UserAsync("S001")));
        Assert.Equal(("S001", (await OrgAsync("S001")).CascadeId), (Sent<SetSectionCascadedIdEto>().Single().SectionNumber, Sent<SetSectionCascadedIdEto>().Single().CascadeId));
    }

    [Fact]
    public async Task A_row_waits_for_its_upper_organisation_to_have_an_id()
    {
        await UpperAsync("Owner", withId: false);
        await UpperAsync("Water");
        // The Owner row has no organisation id, so this project leaves no row behind.
        await PublishAsync(Project("P001", "市", "Owner/Dept"));
        // An unknown project number makes no row either.
        await PublishAsync(new AddSectionUserOrgEto { SectionNumber = "S001", ProjectNumber = "P404" });
        await Assert.ThrowsAsync<NullReferenceException>(() => PublishAsync(Project("P009", "市", null)));
        // Only the two rows made by hand remain.
        Assert.Equal(2, (await RowsAsync()).Count);

        // Outside "市" the water management short name is the upper organisation.
        await PublishAsync(Project("P002", "Water", "Owner/Dept"));
        Assert.Equal("Water", (await RowsAsync()).Single(x => x.UserName == "P002").UpperOrganizationNameShort);
    }

    [Fact]
    public async Task The_link_is_made_by_whichever_half_finishes_second()
    {
        await UpperAsync("Owner");
        // In a chain the user half finishes first; here it fails at first, its user name being taken,
        // and the bus hears of it.
        var taken = await AddUserAsync("P003");
        // The organisation half succeeds and sets its flag, while the user half fails on the taken
        // name, so no link is made and no cascade id is sent.
        await Assert.ThrowsAsync<Volo.Abp.BusinessException>(() => PublishAsync(Project("P003", "市", "Owner/Dept")));
        Assert.Empty(Sent<SetProjectCascadedIdEto>());
        Assert.True((await RowsAsync()).Single(x => x.UserName == "P003").FlagOrganizationGen);

        // The organisation half is already done, so when the user half reports its user, the link
        // is made to that user and the cascade id goes out.
        await PublishAsync(new UserCreateEto { UserId = taken, UserName = "P003" });
        Assert.Equal((await OrgAsync("P003")).CascadeId, Assert.Single(Sent<SetProjectCascadedIdEto>()).CascadeId);
        Assert.Equal(taken, Assert.Single(await WithUnitOfWorkAsync(sp => sp.GetRequiredService<IUserOrganizationRepository>().GetListAsync())).UserId);

        // The organisation half fails the same way when its name is taken.
        await GetService<IOrganizationAppService>().CreateAsync(new CreateUpdateOrganizationDto { Name = "P004" });
        await Assert.ThrowsAsync<Volo.Abp.BusinessException>(() => PublishAsync(Project("P004", "市", "Owner/Dept")));
        // Here the organisation half failed, so its flag stays false on the row.
        Assert.False((await RowsAsync()).Single(x => x.UserName == "P004").FlagOrganizationGen);
    }

    [Fact]
    public async Task A_created_row_takes_the_id_of_its_upper_organisation()
    {
        var owner = await UpperAsync("Owner");
        await WithUnitOfWorkAsync(sp => sp.GetRequiredService<IUserAndOrgRepository>().InsertAsync(new UserAndOrg
        {
            UserName = "U1", PasswordInit = "U1@Pwd1x", RoleNames = "建管-项目用户", OrganizationNameShort = "U1", UpperOrganizationNameShort = "Owner"
        }));
        // A new row naming Owner as its upper organisation gets Owner's id on creation.
        Assert.Equal(owner.Id, (await RowsAsync()).Single(x => x.UpperOrganizationNameShort == "Owner").UpperOrganizationID);
    }

    [Fact]
    public async Task An_old_row_makes_its_organisation_and_user_unless_flagged()
    {
        var owner = await UpperAsync("Owner");
        var old = new UserAndOrgEto
        {
            UserName = "old1", PasswordInit = "Old1@Pwd1", Email = "old1@mail.example", RoleNames = "建管-标段用户",
            OrganizationNameShort = "Old1", UpperOrganizationID = owner.Id
        };
        // Both flags are false, so the handler creates the organisation under the given upper id
        // and the user, and sends one event for each.
        await PublishAsync(old);
        Assert.Equal(owner.Id, (await OrgAsync("Old1")).Pid);
        Assert.Equal("Old1", Assert.Single(Sent<OrganizationCreateEto>()).OrgName);
        Assert.Equal((await UserAsync("old1")).Id, Assert.Single(Sent<UserCreateEto>()).UserId);

        // With both flags true, nothing is created for old2.
        await PublishAsync(new UserAndOrgEto { UserName = "old2", PasswordInit = "Old2@Pwd1", OrganizationNameShort = "Old2", FlagOrganizationGen = true, FlagUserGen = true });
        // A user or an organisation that cannot be created fails the event, and sends none.
        await Assert.ThrowsAsync<Volo.Abp.BusinessException>(() =>
            PublishAsync(new UserAndOrgEto { UserName = "old3", PasswordInit = "weak", OrganizationNameShort = "Old3", FlagOrganizationGen = true }));
        // Old1 exists already, so creating this organisation fails, and the event fails with it.
        await Assert.ThrowsAsync<Volo.Abp.BusinessException>(() => PublishAsync(new UserAndOrgEto { OrganizationNameShort = "Old1", FlagUserGen = true }));
        // None of the refused or flagged rows left an organisation or a user, and only old1's user
        // event was sent.
        Assert.Equal((null, null, null), (await OrgAsync("Old2"), await UserAsync("old2"), await UserAsync("old3")));
        Assert.Single(Sent<UserCreateEto>());
    }

    [Fact]
    public async Task Keycloak_user_flag_is_set_on_every_row_of_that_user_name()
    {
        foreach (var userName in new[] { "K001", "k001", "K002" })
            await WithUnitOfWorkAsync(sp => sp.GetRequiredService<CommonServiceDbContext>().Database.ExecuteSqlInterpolatedAsync(
                $"INSERT INTO UserAndOrgs (Id, UserName, FlagUserGen, FlagOrganizationGen, FlagKeycloakUserGen) VALUES ({Guid.NewGuid()}, {userName}, 0, 0, 0)"));
        await PublishAsync(new GenKeycloakUserEto { UserName = "k001", FlagKeycloakUserGen = true });
        // The user name matches without regard to case, so K001 and k001 both get the flag while
        // K002 keeps false; ordinal order puts upper case first.
        Assert.Equal([("K001", true), ("K002", false), ("k001", true)], (await RowsAsync()).Select(x => (x.UserName, x.FlagKeycloakUserGen)).OrderBy(x => x.UserName, StringComparer.Ordinal));
    }
}

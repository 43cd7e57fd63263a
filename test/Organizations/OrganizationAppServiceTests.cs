/*
 * Tests the organisation tree service: creation numbering, moving, renaming and deleting subtrees,
 * and what a user sees through its linked organisations. Each node gets a cascade id, its parent's
 * id plus a four-digit sibling number, and a full name joined with slashes. A parent's leaf flag
 * follows whether it has children. Listings are scoped by links between the admin user and
 * organisations, and deletion needs the delete permission.
 */
using Microsoft.Extensions.DependencyInjection;
using Sylavex.CommonService.Organizations;
using Sylavex.CommonService.Organizations.Dtos;
using Volo.Abp;
using Volo.Abp.Authorization;
using Volo.Abp.Identity;
using Xunit;

namespace Sylavex.CommonService.Tests.Organizations;

public class OrganizationAppServiceTests : CommonServiceTestBase
{
    private IOrganizationAppService Service => GetService<IOrganizationAppService>();

    /// <summary>
    /// Every node made here gets CategoryId 1 and Enabled true.
    /// </summary>
    private Task<OrganizationDto> OrgAsync(string name, Guid? pid = null, int sort = 0) =>
        Service.CreateAsync(new CreateUpdateOrganizationDto { Name = name, Pid = pid, Sort = sort, CategoryId = 1, Enabled = true });

    /// <summary>
    /// Reads the admin user's id in its own unit of work; that user is expected to exist.
    /// </summary>
    private Task<Guid> AdminIdAsync() =>
        WithUnitOfWorkAsync(async sp => (await sp.GetRequiredService<IdentityUserManager>().FindByNameAsync("admin"))!.Id);

    [Fact]
    public async Task Create_numbers_cascade_ids_and_full_names_and_clears_the_parent_leaf()
    {
        var city = await OrgAsync("City");
        var town = await OrgAsync("Town");
        var east = await OrgAsync("East", city.Id);
        var west = await OrgAsync("West", city.Id);

        // Roots sit under ".0." and siblings are numbered 0001, 0002 in creation order. Children
        // extend their parent's cascade id the same way.
        Assert.Equal((".0.0001.", ".0.0002."), (city.CascadeId, town.CascadeId));
        Assert.Equal((".0.0001.0001.", ".0.0001.0002."), (east.CascadeId, west.CascadeId));
        Assert.Equal("City/West", (await Service.GetAsync(west.Id)).FullName);
        Assert.Equal((false, true), ((await Service.GetAsync(city.Id)).Leaf, (await Service.GetAsync(town.Id)).Leaf));
        // East is already used under City, and the same name is refused under Town.
        await Assert.ThrowsAsync<BusinessException>(() => OrgAsync("East", town.Id));
    }

    [Fact]
    public async Task Update_moves_a_subtree_and_delete_list_removes_it()
    {
        var city = await OrgAsync("City");
        var town = await OrgAsync("Town");
        var east = await OrgAsync("East", city.Id);
        var street = await OrgAsync("Street", east.Id);

        await Assert.ThrowsAsync<BusinessException>(() =>
            Service.UpdateAsync(east.Id, new CreateUpdateOrganizationDto { Name = "East", Pid = east.Id }));
        await Assert.ThrowsAsync<BusinessException>(() =>
            Service.UpdateAsync(east.Id, new CreateUpdateOrganizationDto { Name = "East", Pid = street.Id }));
        await Service.UpdateAsync(east.Id, new CreateUpdateOrganizationDto { Name = "East", Pid = town.Id, Sort = 5, Enabled = true });
        var moved = await Service.GetAsync(street.Id);
        // Moving East under Town makes it Town's first child. Its child Street follows with the
        // new prefix and full name.
        Assert.Equal((".0.0002.0001.0001.", "Town/East/Street"), (moved.CascadeId, moved.FullName));
        Assert.Equal(5, (await Service.GetAsync(east.Id)).Sort);
        await Service.UpdateAsync(east.Id, new CreateUpdateOrganizationDto { Name = "Eastern", Pid = town.Id, Sort = 5, Enabled = true });
        moved = await Service.GetAsync(street.Id);
        // A rename keeps the cascade ids and rewrites the full names below.
        Assert.Equal((".0.0002.0001.0001.", "Town/Eastern/Street"), (moved.CascadeId, moved.FullName));

        var north = await OrgAsync("North", town.Id);
        await Service.DeleteList([east.Id]);
        // Town still has North, so it stays a non-leaf after East and Street are removed.
        Assert.False((await Service.GetAsync(town.Id)).Leaf);
        await Service.DeleteList([north.Id]);
        // Deleting East also removed Street; only the two roots remain.
        Assert.Equal(["City", "Town"], (await Service.GetListAllNodesAsync()).Items.Select(x => x.Name).Order());
        Assert.True((await Service.GetAsync(town.Id)).Leaf);
        await Service.DeleteAsync(city.Id);
        Assert.Equal("Town", Assert.Single((await Service.GetListAllNodesAsync()).Items).Name);
        await RevokeAsync("CommonService.Organization.Delete");
        await Assert.ThrowsAsync<AbpAuthorizationException>(() => Service.DeleteList([town.Id]));
    }

    [Fact]
    public async Task A_user_lists_its_own_organisations_and_those_below()
    {
        var city = await OrgAsync("City");
        var east = await OrgAsync("East", city.Id, 2);
        await OrgAsync("West", city.Id, 1);
        await OrgAsync("Street", east.Id);
        var town = await OrgAsync("Town");
        // The admin user is linked to East only, so the lists below are scoped to East and the
        // nodes under it.
        await LinkAsync(await AdminIdAsync(), east.Id);

        Assert.Equal(["Street", "East"], (await Service.GetListAsync(new OrganizationGetListInput())).Items.Select(x => x.Name));
        // A full-name filter of "East/" keeps what lies under East and drops East itself.
        Assert.Equal(["Street"], (await Service.GetListAsync(new OrganizationGetListInput { FullName = "East/" })).Items.Select(x => x.Name));
        // Given East's id, only the nodes below it are returned.
        Assert.Equal(["Street"], (await Service.GetListByFilter(east.Id, null)).Items.Select(x => x.Name));
        Assert.Equal(["Street"], (await Service.GetListByFilter(null, "Street")).Items.Select(x => x.Name));

        // With no filter the select list offers the root above the user's organisations.
        Assert.Equal(["City"], (await Service.GetTableSelectListAsync(new GetInputDto())).Items.Select(x => x.Name));
        var downward = await Service.GetListSelectAsync(new GetInputDto { SelectTypes = "{\"FlagContainDownOrg\":true}" });
        Assert.Equal(["Street", "East"], downward.Items.Select(x => x.Name));
        var own = await Service.GetListTableAsync(new GetInputDto { SelectTypes = "{\"FlagContainDownOrg\":false}" });
        Assert.Equal(["Street", "East"], own.Items.Select(x => x.Name));

        // Names with no organisation, such as "Nowhere", are skipped.
        Assert.Equal(["East", "West"], (await Service.OrganizationTable(["East", "West", "Nowhere"])).Select(x => x.Name).Order());
        // Every node made here has a cascade id, so none is listed.
        Assert.Empty(await Service.GetNoCascadeIdName());

        // A user in two branches sees both.
        await LinkAsync(await AdminIdAsync(), town.Id);
        Assert.Equal(["Town"], (await Service.GetListByFilter(null, null)).Items.Select(x => x.Name));
    }
}

/*
 * Tests the menu service: CRUD with parent labels, listing with filters and sorting, host and
 * tenant menu lists, import, and the role-to-menu mapping that builds the current user's menu
 * tree. MenuAsync gives each menu the Label "<name>Label" and the Permission "<name>.P". The label
 * and permission assertions depend on these. Two tests revoke a permission partway through and
 * expect the next guarded call to fail, so those calls come last in their tests.
 */
using Microsoft.Extensions.DependencyInjection;
using Sylavex.CommonService.Menus;
using Sylavex.CommonService.Menus.Dtos;
using Sylavex.CommonService.RoleMenus.Dtos;
using Sylavex.CommonService.Roles;
using Volo.Abp.Authorization;
using Volo.Abp.Identity;
using Xunit;

namespace Sylavex.CommonService.Tests.Menus;

public class MenuAppServiceTests : CommonServiceTestBase
{
    private IMenuAppService Service => GetService<IMenuAppService>();

    /// <summary>
    /// Title defaults to null, which lets the tree test see what Meta.Title falls back to. Category
    /// defaults to 1.
    /// </summary>
    private Task<MenuDto> MenuAsync(string name, int sort, Guid? pid = null, int category = 1, bool isHost = false, string title = null) =>
        Service.CreateAsync(new CreateUpdateMenuDto
        {
            Name = name, Label = name + "Label", Title = title, Sort = sort, Pid = pid, CategoryId = category, IsHost = isHost, Permission = name + ".P"
        });

    /// <summary>
    /// Finds an existing role's id by name inside a unit of work.
    /// </summary>
    private Task<Guid> RoleIdAsync(string name) =>
        WithUnitOfWorkAsync(async sp => (await sp.GetRequiredService<IdentityRoleManager>().FindByNameAsync(name))!.Id);

    [Fact]
    public async Task Menu_crud_with_parent_label_filter_and_sorting()
    {
        var system = await MenuAsync("System", 2);
        var users = await MenuAsync("Users", 1, system.Id);
        await MenuAsync("About", 3);

        // ParentLabel comes from the parent menu's Label, so it reads "SystemLabel" rather than
        // "System".
        Assert.Equal("SystemLabel", (await Service.GetAsync(users.Id)).ParentLabel);
        // The default order is by Sort: Users 1, System 2, About 3.
        Assert.Equal(["Users", "System", "About"], (await Service.GetListAsync(new MenuGetListInput { MaxResultCount = 10 })).Items.Select(x => x.Name));
        // Name DESC happens to give the same order as Sort here: Users, System, About.
        Assert.Equal(["Users", "System", "About"], (await Service.GetListAsync(new MenuGetListInput { Sorting = "Name DESC" })).Items.Select(x => x.Name));
        // Eight characters of System's id match System itself and Users, whose Pid is that id. So
        // the filter searches id and parent-id text, and the results keep Sort order.
        Assert.Equal(["Users", "System"], (await Service.GetListAsync(new MenuGetListInput { Filter = system.Id.ToString()[..8] })).Items.Select(x => x.Name));
        Assert.Equal(["System"], (await Service.GetListByFilter(new MenuGetListInput { Filter = "Sys" })).Items.Select(x => x.Name));
        Assert.Equal(["About", "System", "Users"], (await Service.GetListByFilter(new MenuGetListInput { Sorting = "Name" })).Items.Select(x => x.Name));
        // A null Pid selects the top-level menus in Sort order: System 2, then About 3.
        Assert.Equal(["System", "About"], (await Service.GetListByPid(null)).Items.Select(x => x.Name));
        Assert.Equal("Users", Assert.Single((await Service.GetListByPid(system.Id)).Items).Name);

        await Service.DeleteList([users.Id]);
        Assert.Equal(2, (await Service.GetListAsync(new MenuGetListInput())).TotalCount);
        await RevokeAsync("CommonService.Menu.Delete");
        // Once the delete permission is revoked, the same batch delete must fail.
        await Assert.ThrowsAsync<AbpAuthorizationException>(() => Service.DeleteList([system.Id]));
    }

    [Fact]
    public async Task Menus_list_for_the_host_and_for_a_tenant()
    {
        await MenuAsync("Tenants", 1, isHost: true);
        await MenuAsync("Home", 0);
        // Without a tenant, IsHost menus are listed too, in Sort order: Home 0, Tenants 1.
        Assert.Equal(["Home", "Tenants"], (await Service.GetMenusList()).Items.Select(x => x.Name));
        await SignInAsync("admin", Guid.NewGuid());
        // Signing in under a tenant id hides the host-only Tenants menu.
        Assert.Equal("Home", Assert.Single((await Service.GetMenusList()).Items).Name);
    }

    [Fact]
    public async Task Import_returns_the_parsed_menus_without_saving_and_switched_off_jobs_run()
    {
        // Columns are found by the header names. The empty IsHost cell of About is read as false.
        var result = await Service.ImportDataFromUploadTxt(ImportFile("Name\tSort\tIsHost", "Home\t1\ttrue", "About\t2\t"));
        Assert.Equal([("Home", true), ("About", false)], result.Items.Select(x => (x.Name, x.IsHost)));
        // The import returns the parsed menus and saves nothing.
        Assert.Empty((await Service.GetListAsync(new MenuGetListInput())).Items);
        Assert.True(await Service.RefreshAllAsync());
        Assert.True(await Service.InitRoleMenu());
    }

    [Fact]
    public async Task Role_menus_make_the_current_users_tree()
    {
        var system = await MenuAsync("System", 2);
        var users = await MenuAsync("Users", 2, system.Id, title: "用户");
        var roles = await MenuAsync("Roles", 1, system.Id);
        var home = await MenuAsync("Home", 1);
        var report = await MenuAsync("Report", 0, category: 2);
        var other = await MenuAsync("Other", 3);
        var admin = await RoleIdAsync("admin");
        // Another existing role gets Other, so the admin checks below show that role menus stay
        // separate per role.
        await Service.PutRoleMenus(new UpdateRoleMenuDto { RoleId = await RoleIdAsync("建管-项目用户"), MenuIds = [other.Id] });
        await Service.PutRoleMenus(new UpdateRoleMenuDto { RoleId = admin, MenuIds = [other.Id, home.Id] });
        // The second put for admin replaces the first, so Other drops out and five menus remain.
        await Service.PutRoleMenus(new UpdateRoleMenuDto { RoleId = admin, MenuIds = [system.Id, users.Id, roles.Id, home.Id, report.Id] });

        Assert.Equal(5, (await Service.GetRoleMenuIds(admin)).Items.Count);
        // Permissions come from all of admin's menus, including Report, which has category 2.
        // Sorting makes the check ignore order.
        Assert.Equal(["Home.P", "Report.P", "Roles.P", "System.P", "Users.P"], (await Service.GetUserMenuPermission()).Permissions.Order());
        foreach (var tree in new[] { await Service.GetRoleMenus(), await Service.GetRedisRoleMenus() })
        {
            // The tree shows Home (sort 1) before System (sort 2). Report, which has category 2,
            // is expected to be absent even though its permission is listed.
            Assert.Equal(["Home", "System"], tree.Items.Select(x => x.Name));
            var children = tree.Items[1].Children;
            // Children are ordered by Sort: Roles 1, then Users 2. Meta.Title uses Title when it
            // is set and falls back to Name when Title is null.
            Assert.Equal([("Roles", "Roles"), ("Users", "用户")], children.Select(x => (x.Name, x.Meta.Title)));
        }

        await Service.UpdateAsync(home.Id, new CreateUpdateMenuDto { Name = "Start", Sort = 9, CategoryId = 1 });
        // After the update, Start has sort 9, so the tree from GetRedisRoleMenus must reflect the
        // change and order Start after System.
        Assert.Equal(["System", "Start"], (await Service.GetRedisRoleMenus()).Items.Select(x => x.Name));

        // Menus created or deleted after the tree was cached show in the next tree.
        var help = await MenuAsync("Help", 0);
        await Service.PutRoleMenus(new UpdateRoleMenuDto { RoleId = admin, MenuIds = [system.Id, home.Id, help.Id] });
        // Help, with sort 0, comes first as soon as it is mapped to the role.
        Assert.Equal(["Help", "System", "Start"], (await Service.GetRedisRoleMenus()).Items.Select(x => x.Name));
        await Service.DeleteAsync(help.Id);
        Assert.Equal(["System", "Start"], (await Service.GetRoleMenus()).Items.Select(x => x.Name));
        await RevokeAsync("CommonService.Menu.Update");
        // With the update permission revoked, replacing a role's menus must fail, even with an
        // empty list.
        await Assert.ThrowsAsync<AbpAuthorizationException>(() => Service.PutRoleMenus(new UpdateRoleMenuDto { RoleId = admin, MenuIds = [] }));
    }

    [Fact]
    public async Task Old_role_handler_lists_the_roles()
    {
        // The test expects only that the call completes without throwing.
        await GetService<IRoleAppService>().OldRoleHandlerAsync();
    }
}

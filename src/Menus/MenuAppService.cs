/*
 * Serves menu administration and per-user menu trees over the Menu, RoleMenu and identity role
 * stores. The standard CRUD operations come from the base service, and each write also evicts the
 * shared "MenuCacheDtoList" cache entry. The read-side methods that build trees work in three
 * steps: they map the current user's role names to role ids, then to linked menu ids, then to a
 * nested RoleMenusDto tree. The role, role-menu and menu lists are kept in distributed caches
 * under fixed keys, so every method that changes menus or role links must remove the matching key,
 * or readers keep seeing stale lists.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Sylavex.ClassLibrary;
using Sylavex.CommonService.Menus.Dtos;
using Sylavex.CommonService.RoleMenus.Dtos;
using Sylavex.CommonService.Roles;
using Sylavex.CommonService.Roles.Dtos;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Caching;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Identity;
using Volo.Abp.PermissionManagement;

namespace Sylavex.CommonService.Menus;


/// <summary>
/// Every endpoint first needs the base "CommonService.Menu" policy, and the create, update and
/// delete policy names below are checked on top of it.
/// </summary>
[Authorize("CommonService.Menu")]
public class MenuAppService : CrudAppService<Menu, MenuDto, Guid, MenuGetListInput, CreateUpdateMenuDto, CreateUpdateMenuDto>,
 IMenuAppService
{
    /// <summary>
    /// This is the same repository that is handed to the base class, kept here with its
    /// menu-specific type for the custom queries.
    /// </summary>
    private readonly IMenuRepository _menuRepository;

    private readonly IRoleMenuRepository _roleMenuRepository;

    public IIdentityRoleRepository RoleRepository { get; }

    protected override string GetPolicyName { get; set; } = "CommonService.Menu";

    protected override string GetListPolicyName { get; set; } = "CommonService.Menu";
    protected override string CreatePolicyName { get; set; } = "CommonService.Menu.Create";
    protected override string UpdatePolicyName { get; set; } = "CommonService.Menu.Update";
    protected override string DeletePolicyName { get; set; } = "CommonService.Menu.Delete";


    private readonly IPermissionManager _permissionManager;


    /// <summary>
    /// The three caches each hold one whole list under a single fixed key ("RoleMenuList",
    /// "MenuCacheDtoList", "RoleCacheDtoList"), so any change means evicting the entire list.
    /// </summary>
    private readonly IDistributedCache<List<RoleMenu>> _roleMenuCache;
    private readonly IDistributedCache<List<MenuCacheDto>> _menuCache;
    private readonly IDistributedCache<List<RoleCacheDto>> _roleCache;

    public MenuAppService(
        IDistributedCache<List<RoleMenu>> roleMenuCache,
        IDistributedCache<List<MenuCacheDto>> menuCache,
        IDistributedCache<List<RoleCacheDto>> roleCache,
        IIdentityRoleRepository roleRepository,
        IRoleMenuRepository roleMenuRepository,
        IPermissionManager permissionManager,
        IMenuRepository repository) : base(repository)
    {
        _menuRepository = repository;
        _roleMenuRepository = roleMenuRepository;
        RoleRepository = roleRepository;
        _permissionManager = permissionManager;
        _roleMenuCache = roleMenuCache;
        _menuCache = menuCache;
        _roleCache = roleCache;
    }

    public override async Task<MenuDto> GetAsync(Guid id)
    {
        var dto = await base.GetAsync(id);

        // The parent label is only looked up when Pid is set. If no menu has that id, ParentLabel
        // stays null.
        if (dto.Pid.HasValue)
        {
            var dbSet = await _menuRepository.GetQueryableAsync();
            dto.ParentLabel = dbSet
                .Where(x => x.Id == dto.Pid)
                .FirstOrDefault()?.Label;
        }

        return dto;
    }


    public async override Task<MenuDto> UpdateAsync(Guid id, CreateUpdateMenuDto input)
    {
        var dto = await base.UpdateAsync(id, input);

        // This evicts the cached menu list so that the next GetRoleMenus or GetRedisRoleMenus call
        // reloads it from the database.
        await _menuCache.RemoveAsync("MenuCacheDtoList");

        return dto;
    }

    public async override Task<MenuDto> CreateAsync(CreateUpdateMenuDto input)
    {
        var dto = await base.CreateAsync(input);
        await _menuCache.RemoveAsync("MenuCacheDtoList");
        return dto;
    }

    public async override Task DeleteAsync(Guid id)
    {
        await base.DeleteAsync(id);
        await _menuCache.RemoveAsync("MenuCacheDtoList");
    }

    public async override Task<PagedResultDto<MenuDto>> GetListAsync(MenuGetListInput input)
    {
        IQueryable<Menu> query = await _menuRepository.GetQueryableAsync();
        query = FilterByInputFilter(query, input.Filter);
        // Sorting is a dynamic LINQ string and defaults to the Sort column. For example, with 45
        // matches, SkipCount 20 and MaxResultCount 10, rows 21–30 are returned.
        var items = await query.OrderBy(input.Sorting ?? "Sort").Skip(input.SkipCount).Take(input.MaxResultCount).ToListAsync();
        // The count runs on the filtered query before paging, so totalCount would be 45 in that
        // example, not 10.
        var totalCount = await query.CountAsync();
        var dtos = ObjectMapper.Map<List<Menu>, List<MenuDto>>(items);
        return new PagedResultDto<MenuDto>(totalCount, dtos);
    }

    private static IQueryable<Menu> FilterByInputFilter(IQueryable<Menu> query, string inputFilter)
    {
        // A null or blank filter returns the query unchanged, so every menu is listed.
        if (string.IsNullOrWhiteSpace(inputFilter))
        {
            return query;
        }
        // Only these three columns are handed to the shared filter-expression builder.
        var columns = new string[] { "Id", "Pid", "Name" };
        var expression = LambdaExpressionBuilder.GetCommonFilterExpression<Menu>(columns, inputFilter);
        query = query.Where(expression);
        return query;
    }


    public async Task<ListResultDto<MenuDto>> GetListByFilter(MenuGetListInput input)
    {
        // Unlike GetListAsync, this matches Name alone, with a substring test, and returns every
        // match unpaged.
        IQueryable<Menu> query = (await _menuRepository.GetQueryableAsync())
            .WhereIf(!string.IsNullOrWhiteSpace(input.Filter), _ => _.Name.Contains(input.Filter));
        var items = await query.OrderBy(input.Sorting ?? "Sort").ToListAsync();
        var dtos = ObjectMapper.Map<List<Menu>, List<MenuDto>>(items);
        return new ListResultDto<MenuDto>(dtos);
    }

    public async Task<ListResultDto<MenuDto>> GetListByPid(Guid? id)
    {
        // When id is null the comparison selects the menus with no parent, which are the top-level
        // entries.
        var items = await (await _menuRepository.GetQueryableAsync())
                .Where(x => x.Pid == id)
                .OrderBy(x => x.Sort)
                .ToListAsync();

        var dtos = ObjectMapper.Map<List<Menu>, List<MenuDto>>(items);

        return new ListResultDto<MenuDto>(dtos);
    }

    /// <summary>
    /// 批量导入，导入的数据文件传给此接口
    /// </summary>
    public async Task<PagedResultDto<MenuDto>> ImportDataFromUploadTxt(IFormFile input)
    {
        string moduleName = "CommonService";
        string modelName = "Menu";

        // Parsed rows that are not CreateUpdateMenuDto are dropped by OfType before mapping.
        List<CreateUpdateMenuDto> importList = SylavexClassLibrary.ImportDataFromUploadTxt(input, moduleName, modelName).OfType<CreateUpdateMenuDto>().ToList();
        var items = ObjectMapper.Map<List<CreateUpdateMenuDto>, List<Menu>>(importList);
        //判断如果是需要调试数据，不导入数据库
        bool flagDebugImport = false;
        // The mapped entities are inserted only when flagDebugImport is true. Otherwise the result
        // just echoes the parsed rows without saving them.
        if (flagDebugImport)
        {
            await _menuRepository.InsertManyAsync(items);
        }

        var itemDtos = ObjectMapper.Map<List<Menu>, List<MenuDto>>(items);
        return new PagedResultDto<MenuDto>(importList.Count(), itemDtos);
    }

    /// <summary>
    /// 刷新全部菜单
    /// </summary>
    /// <returns></returns>
    public async Task<bool> RefreshAllAsync()
    {
        var items = (await _menuRepository.GetQueryableAsync()).ToList();

        //判断如果是需要调试数据，不更新数据库
        bool flagUpdate = false;
        // The re-linking below runs only when flagUpdate is true. Otherwise the method reads the
        // menus and returns true.
        if (flagUpdate)
        {
            foreach (var item in items)
            {
                if (item.Pid == null)
                {
                    // A menu that has no Pid but a non-zero ParentNumber gets the Id of the menu
                    // whose Number equals that value. For example, ParentNumber 3 links it to the
                    // menu with Number 3.
                    if (item.ParentNumber != 0)
                    {
                        item.Pid = items.Where(x => x.Number == item.ParentNumber).FirstOrDefault().Id;
                    }
                }
            }
            await _menuRepository.UpdateManyAsync(items);
            // Parent links have changed, so the cached menu tree data is evicted.
            await _menuCache.RemoveAsync("MenuCacheDtoList"); //清除菜单缓存所有数据
        }

        return true;
    }

    public async Task<bool> InitRoleMenu()
    {

        //初始化权限,传权限名称，就是要排除的
        bool flagInitRole = false;
        if (flagInitRole)
        {
            // This reads the permissions under provider "R" and key "admin", then grants each one
            // to the admin role, except names containing "AbpIdentity.UserLookup".
            var roles = await _permissionManager.GetAllAsync("R", "admin");
            if (roles!=null)
            {
                foreach (var role in roles)
                {
                    if (role.Name.Contains("AbpIdentity.UserLookup"))
                    {
                        continue;
                    }
                    await _permissionManager.SetForRoleAsync("admin", role.Name, true);
                }
            }

        }



        bool flagInitRoleMenu = false;
        if (flagInitRoleMenu)
        {
            // The first role returned by the role set is used as the target, and every menu is
            // linked to it.
            var roleDbSet = await RoleRepository.GetDbSetAsync();
            var adminRole = roleDbSet.FirstOrDefault();

            var menus = await _menuRepository.GetListAsync();
            List<RoleMenu> roleMenuList = new List<RoleMenu>();
            foreach (var menu in menus)
            {
                RoleMenu roleMenu = new RoleMenu(adminRole.Id, menu.Id);
                roleMenuList.Add(roleMenu);
            }
            await _roleMenuRepository.InsertManyAsync(roleMenuList);
        }



        return true;
    }

    private async Task GrantRolePermissionDemoAsync(string roleName, string permission)
    {
        await _permissionManager.SetForRoleAsync(roleName, permission, true);
    }

    public async Task DeleteList(List<Guid> ids)
    {
        // Explicit policy checks are needed here because these custom methods are not base CRUD
        // operations.
        await CheckPolicyAsync(DeletePolicyName);
        foreach (Guid id in ids)
        {
            // Menus are deleted one at a time, and the cache is evicted only once, after all the
            // deletes.
            await _menuRepository.DeleteAsync(id);
        }

        await _menuCache.RemoveAsync("MenuCacheDtoList");
    }

    public async Task PutRoleMenus(UpdateRoleMenuDto input)
    {
        await CheckPolicyAsync(UpdatePolicyName);
        List<RoleMenu> roleMenus = new List<RoleMenu>();
        foreach (var menuId in input.MenuIds)
        {
            RoleMenu roleMenu = new RoleMenu(input.RoleId, menuId);
            roleMenus.Add(roleMenu);

        }
        // Existing links for the role are removed before the new set is inserted, so the call
        // replaces the role's menus rather than adding to them. Duplicate ids in MenuIds are not
        // removed here.
        await _roleMenuRepository.DeleteAsync(_ => _.RoleId == input.RoleId);
        await _roleMenuRepository.InsertManyAsync(roleMenus);

        // This evicts the role-menu list that GetRoleMenus and GetRedisRoleMenus read.
        await _roleMenuCache.RemoveAsync("RoleMenuList");
    }

    public async Task<ListResultDto<MenusListDto>> GetMenusList()
    {
        var result = new List<Menu>();
        // The host (no current tenant) sees every menu. Tenants see only menus with IsHost false.
        if (!CurrentTenant.Id.HasValue)
        {//宿主
            result = await _menuRepository.GetListAsync();
        }
        else//租户 
        {
            result = await _menuRepository.GetListAsync(_ => _.IsHost == false);
        }
        var dtos = ObjectMapper.Map<List<Menu>, List<MenusListDto>>(result);
        // Ordering by Sort happens in memory, after mapping.
        return new ListResultDto<MenusListDto>(dtos.OrderBy(q => q.Sort).ToList());
    }


    public async Task<ListResultDto<RoleMenusDto>> GetRoleMenus()
    {
        // Roles are read fresh from the database on each call, while the role-menu and menu lists
        // come from the cache.
        var roleDbSet = await RoleRepository.GetDbSetAsync();
        var roles = ObjectMapper.Map<List<IdentityRole>, List<RoleCacheDto>>(roleDbSet.ToList());

        // The current user's role names are matched by name to get role ids.
        var roleIds = roles.Where(q => CurrentUser.Roles.Contains(q.Name)).Select(q => q.Id);

        var roleMenuList = await _roleMenuCache.GetOrAddAsync("RoleMenuList", async () =>
        {
            return await _roleMenuRepository.GetListAsync();
        }).ConfigureAwait(false);

        var roleMenus = roleMenuList.Where(q => roleIds.Contains(q.RoleId)).Select(q => q.MenuId);

        var menuList = await _menuCache.GetOrAddAsync("MenuCacheDtoList", async () =>
        {
            var allMenus = await _menuRepository.GetListAsync();
            return ObjectMapper.Map<List<Menu>, List<MenuCacheDto>>(allMenus);
        }).ConfigureAwait(false);
        // Only menus whose CategoryId equals 1 and that are linked to one of the user's roles are
        // kept.
        var menus = menuList.Where(q => q.CategoryId == 1 && roleMenus.Contains(q.Id)).ToList();
        // Only permitted menus with no parent become roots. A permitted child whose parent is not
        // permitted never appears in the tree.
        var root = menus.Where(q => q.Pid == null).OrderBy(q => q.Sort).ToList();
        return new ListResultDto<RoleMenusDto>(RedisLoadRoleMenusTree(root, menus));

    }

    public async Task<ListResultDto<RoleMenusDto>> GetRedisRoleMenus()
    {
        // This variant also takes the role list from the cache, so all three lists can be served
        // without a database query.
        var roleList = await _roleCache.GetOrAddAsync("RoleCacheDtoList", async () =>
        {
            var roleDbSet = await RoleRepository.GetDbSetAsync();
            return ObjectMapper.Map<List<IdentityRole>, List<RoleCacheDto>>(roleDbSet.ToList());
        }).ConfigureAwait(false);

        var roleIds = roleList.Where(q => CurrentUser.Roles.Contains(q.Name)).Select(q => q.Id);

        var roleMenuList = await _roleMenuCache.GetOrAddAsync("RoleMenuList", async () =>
        {
            return await _roleMenuRepository.GetListAsync();
        }).ConfigureAwait(false);

        var roleMenus = roleMenuList.Where(q => roleIds.Contains(q.RoleId)).Select(q => q.MenuId);

        var menuList = await _menuCache.GetOrAddAsync("MenuCacheDtoList", async () =>
        {
            var allMenus = await _menuRepository.GetListAsync();
            return ObjectMapper.Map<List<Menu>, List<MenuCacheDto>>(allMenus);
        }).ConfigureAwait(false);
        var menus = menuList.Where(q => q.CategoryId == 1 && roleMenus.Contains(q.Id)).ToList();
        var root = menus.Where(q => q.Pid == null).OrderBy(q => q.Sort).ToList();
        return new ListResultDto<RoleMenusDto>(RedisLoadRoleMenusTree(root, menus));
    }

    /// <summary>
    /// 使用缓存数据生成菜单树
    /// </summary>
    private List<RoleMenusDto> RedisLoadRoleMenusTree(List<MenuCacheDto> roots, List<MenuCacheDto> menus)
    {
        var nodes = new List<RoleMenusDto>();
        foreach (var root in roots)
        {
            // Title falls back to Name. For example, a menu with Name "users" and no Title shows
            // "users".
            var node = new RoleMenusDto()
            {
                Name = root.Name,
                Meta = new MenuMeta()
                {
                    Icon = root.Icon,
                    Title = root.Title == null ? root.Name : root.Title,
                    IsAffix = root.IsAffix
                }
            };

            // Children are collected by scanning the whole filtered list for this node's id,
            // sorted by Sort, and built with the same recursion.
            if (menus.Any(q => q.Pid == root.Id))
            {
                node.Children = RedisLoadRoleMenusTree(menus.Where(q => q.Pid == root.Id).OrderBy(q => q.Sort).ToList(), menus);
            }
            nodes.Add(node);
        }

        return nodes;
    }

    public async Task<ListResultDto<Guid>> GetRoleMenuIds(Guid id)
    {
        var roleMenus = await _roleMenuRepository.GetListAsync(_ => _.RoleId == id);

        // The role's links are resolved against the menu table, so a link whose menu the
        // repository no longer returns is left out.
        var menus = await _menuRepository.GetListAsync(_ => roleMenus.Select(m => m.MenuId).Contains(_.Id));
        return new ListResultDto<Guid>(menus.Select(q => q.Id).ToList());
    }



    /// <summary>
    /// This builds the same tree shape as RedisLoadRoleMenusTree, but from Menu entities instead of
    /// cached DTOs.
    /// </summary>
    private List<RoleMenusDto> LoadRoleMenusTree(List<Menu> roots, List<Menu> menus)
    {
        var nodes = new List<RoleMenusDto>();
        foreach (var root in roots)
        {
            var node = new RoleMenusDto()
            {
                Name = root.Name,
                Meta = new MenuMeta()
                {
                    Icon = root.Icon,
                    Title = root.Title == null ? root.Name : root.Title,
                    IsAffix = root.IsAffix
                }
            };

            if (menus.Any(q => q.Pid == root.Id))
            {
                node.Children = LoadRoleMenusTree(menus.Where(q => q.Pid == root.Id).OrderBy(q => q.Sort).ToList(), menus);
            }
            nodes.Add(node);
        }

        return nodes;
    }

    public async Task<UserMenuPermissionsDto> GetUserMenuPermission()
    {
        var roleDbSet = await RoleRepository.GetDbSetAsync();
        var roles = roleDbSet.ToList();
        var roleIds = roles.Where(q => CurrentUser.Roles.Contains(q.Name)).Select(q => q.Id);

        // The menu ids are fetched as a list first, so the menu query below can filter with
        // Contains.
        var roleMenus = await (await _roleMenuRepository.GetQueryableAsync()).Where(q => roleIds.Contains(q.RoleId)).Select(q => q.MenuId)
             .ToListAsync();

        var menus = (await _menuRepository.GetQueryableAsync()).Where(q => roleMenus.Contains(q.Id))
            .OrderBy(q => q.Sort)
            .ToList();
        UserMenuPermissionsDto items = new UserMenuPermissionsDto();
        // The result holds one Permission string per permitted menu, in Sort order. Duplicates and
        // null values are kept as they are.
        items.Permissions = menus.Select(q => q.Permission).ToList();
        return items;
    }
}

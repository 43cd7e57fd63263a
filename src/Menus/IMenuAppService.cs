/*
 * Menu contract: CRUD plus list views, file import, cache refresh, role-menu links and the current
 * user's menu permissions.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Sylavex.CommonService.Menus.Dtos;
using Sylavex.CommonService.RoleMenus.Dtos;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace Sylavex.CommonService.Menus;

public interface IMenuAppService : ICrudAppService<MenuDto, Guid, MenuGetListInput, CreateUpdateMenuDto, CreateUpdateMenuDto>
{
    Task<ListResultDto<MenuDto>> GetListByFilter(MenuGetListInput input);
    /// <summary>
    /// id is nullable, matching Menu.Pid.
    /// </summary>
    Task<ListResultDto<MenuDto>> GetListByPid(Guid? id);
    Task<PagedResultDto<MenuDto>> ImportDataFromUploadTxt(IFormFile input);
    Task<bool> RefreshAllAsync();
    Task<bool> InitRoleMenu();
    /// <summary>
    /// Deletes several menus by id in one call.
    /// </summary>
    Task DeleteList(List<Guid> ids);
    Task PutRoleMenus(UpdateRoleMenuDto input);
    Task<ListResultDto<MenusListDto>> GetMenusList();
    Task<ListResultDto<RoleMenusDto>> GetRoleMenus();
    Task<ListResultDto<RoleMenusDto>> GetRedisRoleMenus();
    /// <summary>
    /// Takes one Guid and returns menu ids as a list result.
    /// </summary>
    Task<ListResultDto<Guid>> GetRoleMenuIds(Guid id);
    Task<UserMenuPermissionsDto> GetUserMenuPermission();
}

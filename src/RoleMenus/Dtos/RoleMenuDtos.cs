/*
 * Request and response shapes for role menus: menu list rows, a recursive menu tree with display
 * metadata, a role's menu assignment and a user's permission strings.
 */
using System;
using System.Collections.Generic;
using Volo.Abp.Application.Dtos;

namespace Sylavex.CommonService.RoleMenus.Dtos;

/// <summary>A menu as listed for choosing a role's menus.</summary>
public class MenusListDto : EntityDto<Guid>
{
    public Guid? Pid { get; set; }
    public string Name { get; set; }
    public string Label { get; set; }
    public int Sort { get; set; }
}

/// <summary>A node of the current user's menu tree.</summary>
public class RoleMenusDto
{
    public string Name { get; set; }
    public MenuMeta Meta { get; set; }
    /// <summary>
    /// Nodes nest through Children, one list per level.
    /// </summary>
    public List<RoleMenusDto> Children { get; set; }
}

public class MenuMeta
{
    public string Icon { get; set; }
    public string Title { get; set; }
    public bool IsAffix { get; set; }
}

public class UpdateRoleMenuDto
{
    public Guid RoleId { get; set; }
    /// <summary>
    /// Starts empty, so a request that omits MenuIds yields an empty list rather than null.
    /// </summary>
    public List<Guid> MenuIds { get; set; } = new();
}

public class UserMenuPermissionsDto
{
    public List<string> Permissions { get; set; }
}

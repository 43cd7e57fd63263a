using System;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories;

namespace Sylavex.CommonService.Roles;

/// <summary>A menu granted to a role, keyed by the two ids.</summary>
public class RoleMenu : Entity
{
    public Guid RoleId { get; protected set; }
    public Guid MenuId { get; protected set; }

    public RoleMenu(Guid roleId, Guid menuId)
    {
        RoleId = roleId;
        MenuId = menuId;
    }
}

public interface IRoleMenuRepository : IRepository<RoleMenu> { }

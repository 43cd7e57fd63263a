/*
 * A menu entry with a Guid key, an optional parent and display settings, plus its repository
 * interface.
 */
using System;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories;

namespace Sylavex.CommonService.Menus;

public class Menu : Entity<Guid>
{
    /// <summary>
    /// Holds the parent menu's Guid Id; null means the menu has no parent.
    /// </summary>
    public Guid? Pid { get; set; }
    public string Name { get; set; }
    public string Label { get; set; }
    public string Title { get; set; }
    public string Icon { get; set; }
    public bool IsAffix { get; set; }
    public int Sort { get; set; }
    public int CategoryId { get; set; }
    /// <summary>Shown to the host only, not to tenants.</summary>
    public bool IsHost { get; set; }
    /// <summary>
    /// Number and ParentNumber are plain ints, kept separate from Id and Pid.
    /// </summary>
    public int Number { get; set; }
    public int ParentNumber { get; set; }
    public string Permission { get; set; }
}

public interface IMenuRepository : IRepository<Menu, Guid> { }

/*
 * Menu shapes: the create/update input, the read DTO built on it, a slimmer cached form and a list
 * request.
 */
using System;
using Volo.Abp.Application.Dtos;

namespace Sylavex.CommonService.Menus.Dtos;

public class CreateUpdateMenuDto
{
    /// <summary>
    /// Nullable, so a menu may have no parent.
    /// </summary>
    public Guid? Pid { get; set; }
    public string Name { get; set; }
    public string Label { get; set; }
    public string Title { get; set; }
    public string Icon { get; set; }
    public bool IsAffix { get; set; }
    public int Sort { get; set; }
    public int CategoryId { get; set; }
    public bool IsHost { get; set; }
    public int Number { get; set; }
    public int ParentNumber { get; set; }
    public string Permission { get; set; }
}

/// <summary>
/// Inherits every input field and adds Id and ParentLabel.
/// </summary>
public class MenuDto : CreateUpdateMenuDto
{
    public Guid Id { get; set; }
    public string ParentLabel { get; set; }
}

/// <summary>The cached shape of a menu that the role-menu tree is built from.</summary>
public class MenuCacheDto
{
    /// <summary>
    /// Drops Label, IsHost, Number, ParentNumber and Permission from the input's fields.
    /// </summary>
    public Guid Id { get; set; }
    public Guid? Pid { get; set; }
    public string Name { get; set; }
    public string Title { get; set; }
    public string Icon { get; set; }
    public bool IsAffix { get; set; }
    public int Sort { get; set; }
    public int CategoryId { get; set; }
}

public class MenuGetListInput : PagedAndSortedResultRequestDto
{
    public string? Filter { get; set; }
}

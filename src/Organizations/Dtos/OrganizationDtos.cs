/*
 * Transfer shapes for organizations: a full read DTO, a create/update input, a paged list query
 * with optional filters, a table row and a minimal select item.
 */
using System;
using Volo.Abp.Application.Dtos;

namespace Sylavex.CommonService.Organizations.Dtos;

public class OrganizationDto : EntityDto<Guid>
{
    public Guid? Pid { get; set; }
    public string Name { get; set; }
    public string FullName { get; set; }
    public string CascadeId { get; set; }
    public bool Leaf { get; set; }
    public int Sort { get; set; }
    public bool Enabled { get; set; }
    public short CategoryId { get; set; }
}

/// <summary>
/// Has no FullName, CascadeId or Leaf, so callers cannot set those through this input.
/// </summary>
public class CreateUpdateOrganizationDto
{
    public Guid? Pid { get; set; }
    public string Name { get; set; }
    public int Sort { get; set; }
    public bool Enabled { get; set; }
    public short CategoryId { get; set; }
}

public class OrganizationGetListInput : PagedAndSortedResultRequestDto
{
    public string? Filter { get; set; }
    /// <summary>
    /// A nullable int here, while the DTOs hold CategoryId as short.
    /// </summary>
    public int? CategoryId { get; set; }
    public Guid? Pid { get; set; }
    public string? Name { get; set; }
    public string? FullName { get; set; }
    public string? CascadeId { get; set; }
}

public class OrganizationTableDto : EntityDto<Guid>
{
    public string Name { get; set; }
    public string FullName { get; set; }
    public string CascadeId { get; set; }
    public short CategoryId { get; set; }
    public int Sort { get; set; }
    public bool Enabled { get; set; }
}

public class OrganizationSelectDto : EntityDto<Guid>
{
    public string Name { get; set; }
    public string FullName { get; set; }
}

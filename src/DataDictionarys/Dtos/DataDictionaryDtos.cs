/*
 * Shapes that dictionaries and their entries take in and out of the service: read DTOs, one input
 * used for both create and update, and paged, sortable list requests.
 */
using System;
using Volo.Abp.Application.Dtos;

namespace Sylavex.CommonService.DataDictionarys.Dtos;

public class DataDictionaryDto : EntityDto<Guid>
{
    public string ModuleName { get; set; }
    public string Name { get; set; }
    public string Description { get; set; }
}

public class CreateUpdateDataDictionaryDto
{
    public string ModuleName { get; set; }
    public string Name { get; set; }
    public string Description { get; set; }
}

/// <summary>
/// Each filter is nullable, so a request can leave any of them out; paging and sorting come from
/// the base class.
/// </summary>
public class DataDictionaryGetListInput : PagedAndSortedResultRequestDto
{
    public string? Filter { get; set; }
    public string? ModuleName { get; set; }
    public string? Name { get; set; }
    public string? Description { get; set; }
}

public class DataDictionaryDetailDto : EntityDto<Guid>
{
    public Guid Pid { get; set; }
    public string Label { get; set; }
    public string Value { get; set; }
    public int Sort { get; set; }
}

/// <summary>An entry; ModuleName and Name name its dictionary in an import file.</summary>
public class CreateUpdateDataDictionaryDetailDto
{
    /// <summary>
    /// Pid holds a dictionary's Guid id; ModuleName and Name have no matching field on the
    /// DataDictionaryDetail entity.
    /// </summary>
    public Guid Pid { get; set; }
    public string Label { get; set; }
    public string Value { get; set; }
    public int Sort { get; set; }
    public string ModuleName { get; set; }
    public string Name { get; set; }
}

public class DataDictionaryDetailGetListInput : PagedAndSortedResultRequestDto
{
    /// <summary>A dictionary's id; it stands in for Pid when given.</summary>
    public Guid? Filter { get; set; }
    public Guid? Pid { get; set; }
    public string? Label { get; set; }
    public string? Value { get; set; }
    public int? Sort { get; set; }
}

/*
 * Data dictionaries and their entries as Guid-keyed entities, with a repository interface for
 * each.
 */
using System;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories;

namespace Sylavex.CommonService.DataDictionarys;

public class DataDictionary : Entity<Guid>
{
    public string ModuleName { get; set; }
    public string Name { get; set; }
    public string Description { get; set; }
}

/// <summary>
/// An entry is tied to its dictionary only through Pid; no navigation property links the two.
/// </summary>
public class DataDictionaryDetail : Entity<Guid>
{
    /// <summary>The dictionary this entry belongs to.</summary>
    public Guid Pid { get; set; }
    public string Label { get; set; }
    public string Value { get; set; }
    public int Sort { get; set; }
}

/// <summary>
/// Adds no members; the EF Core data layer implements both interfaces.
/// </summary>
public interface IDataDictionaryRepository : IRepository<DataDictionary, Guid> { }

public interface IDataDictionaryDetailRepository : IRepository<DataDictionaryDetail, Guid> { }

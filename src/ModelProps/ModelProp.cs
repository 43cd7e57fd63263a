/*
 * Stored per-property display settings of a model, with a repository for them.
 */
using System;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories;

namespace Sylavex.CommonService.ModelProps;

/// <summary>One property of a model, with how it shows in a table (VT…) and in a form (VF…).</summary>
public class ModelProp : Entity<Guid>
{
    public string ModuleName { get; set; }
    public string ModelName { get; set; }
    /// <summary>
    /// An int here, while cached header data holds ModelType as a Module.Model string.
    /// </summary>
    public int ModelType { get; set; }
    /// <summary>
    /// The grid header methods write this out in camel case as the header key.
    /// </summary>
    public string PropName { get; set; }
    public string PropLabel { get; set; }
    /// <summary>
    /// The Arco grid maps bool, DateTime, DateTime?, double and float to column types; other values
    /// get no type.
    /// </summary>
    public string PropType { get; set; }
    /// <summary>
    /// Headers are ordered by VTNum and include only rows where VTFlagShow is true.
    /// </summary>
    public int VTNum { get; set; }
    public bool VTFlagShow { get; set; }
    public string VTAlign { get; set; }
    /// <summary>
    /// When true, the Arco header is marked sortable.
    /// </summary>
    public bool VTSorable { get; set; }
    public string VTWidth { get; set; }
    public int VFormNum { get; set; }
    public bool VFFlagShow { get; set; }
    public bool VFFlagReadonly { get; set; }
    public string VFormType { get; set; }
    public int VFormCol { get; set; }
    public int VFormColLg { get; set; }
}

public interface IModelPropRepository : IRepository<ModelProp, Guid> { }

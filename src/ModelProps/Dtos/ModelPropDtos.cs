/*
 * Model property shapes: the full create/update input, the read DTO that adds Id, a cached form
 * for grid headers, and two list views.
 */
using System;
using Volo.Abp.Application.Dtos;

namespace Sylavex.CommonService.ModelProps.Dtos;

public class CreateUpdateModelPropDto
{
    public string ModuleName { get; set; }
    public string ModelName { get; set; }
    public int ModelType { get; set; }
    public string PropName { get; set; }
    public string PropLabel { get; set; }
    public string PropType { get; set; }
    public int VTNum { get; set; }
    public bool VTFlagShow { get; set; }
    public string VTAlign { get; set; }
    public bool VTSorable { get; set; }
    public string VTWidth { get; set; }
    public int VFormNum { get; set; }
    public bool VFFlagShow { get; set; }
    public bool VFFlagReadonly { get; set; }
    public string VFormType { get; set; }
    public int VFormCol { get; set; }
    public int VFormColLg { get; set; }
}

/// <summary>
/// Adds only Id to the input, so one DTO carries every editable field.
/// </summary>
public class ModelPropDto : CreateUpdateModelPropDto
{
    public Guid Id { get; set; }
}

/// <summary>The cached shape behind the grid headers; ModelType reads "ModuleName.ModelName".</summary>
public class ModelPropCacheDto
{
    /// <summary>
    /// A string here but an int on ModelProp; the Arco grid compares it with moduleName + "." +
    /// modelName, so Water and Station match Water.Station.
    /// </summary>
    public string ModelType { get; set; }
    public string PropName { get; set; }
    public string PropLabel { get; set; }
    public string PropType { get; set; }
    public int VTNum { get; set; }
    public bool VTFlagShow { get; set; }
    /// <summary>
    /// There is no VTAlign or VTWidth, so headers built from the cache cannot carry alignment or
    /// width.
    /// </summary>
    public bool VTSorable { get; set; }
}

/// <summary>
/// For listings: names, labels, type and the two order numbers, without display flags.
/// </summary>
public class ModelPropTableDto : EntityDto<Guid>
{
    public string ModuleName { get; set; }
    public string ModelName { get; set; }
    public string PropName { get; set; }
    public string PropLabel { get; set; }
    public string PropType { get; set; }
    public int VTNum { get; set; }
    public int VFormNum { get; set; }
}

/// <summary>The columns a Java entity is generated from.</summary>
public class ModelPropTableJavaDto
{
    /// <summary>
    /// Carries no module name and no ModelType.
    /// </summary>
    public string ModelName { get; set; }
    public string PropName { get; set; }
    public string PropLabel { get; set; }
    public string PropType { get; set; }
}

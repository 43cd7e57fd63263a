/*
 * String names of model property fields, with one constant for each ModelProp property except Id.
 */
namespace Sylavex.CommonService.ModelProps.Constant;

/// <summary>
/// For each ModelPropDto property that UpdateByModifyAsync may be asked to change, the ModelProp
/// property it writes.
/// </summary>
public class ModelPropConsts
{
    /// <summary>
    /// Each value equals both the constant's name and the ModelProp property name, spelling
    /// included (VTSorable), so renaming a property means changing its string here as well.
    /// </summary>
    public const string ModuleName = "ModuleName";
    public const string ModelName = "ModelName";
    public const string ModelType = "ModelType";
    public const string PropName = "PropName";
    public const string PropLabel = "PropLabel";
    public const string PropType = "PropType";
    public const string VTNum = "VTNum";
    public const string VTFlagShow = "VTFlagShow";
    public const string VTAlign = "VTAlign";
    public const string VTSorable = "VTSorable";
    public const string VTWidth = "VTWidth";
    public const string VFormNum = "VFormNum";
    public const string VFFlagShow = "VFFlagShow";
    public const string VFFlagReadonly = "VFFlagReadonly";
    public const string VFormType = "VFormType";
    public const string VFormCol = "VFormCol";
    public const string VFormColLg = "VFormColLg";
}

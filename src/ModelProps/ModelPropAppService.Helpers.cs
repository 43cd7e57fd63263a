/*
 * Holds the service's shared dependencies and private helpers. The constructor stores the property
 * and model repositories and a distributed cache of property lists. FilterByInputFilter narrows a
 * query by free text across five columns, and two loaders map stored properties by model type or
 * for the cache. WriteToText saves generated text under a configured folder, and static builders
 * emit Angular Material form markup for one property each, all sharing Bind for the control
 * binding.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Sylavex.ClassLibrary;
using Sylavex.CommonService.ModelProps.Dtos;
using Sylavex.CommonService.Models;
using Volo.Abp.Application.Services;
using Volo.Abp.Caching;

namespace Sylavex.CommonService.ModelProps;

public partial class ModelPropAppService : CrudAppService<ModelProp, ModelPropDto, Guid, GetInputDto, CreateUpdateModelPropDto, CreateUpdateModelPropDto>, IModelPropAppService
{
    private readonly IModelPropRepository _repository;
    /// <summary>
    /// Same instance as _repository, since the constructor assigns both from one argument.
    /// </summary>
    private readonly IModelPropRepository _modelPropRepository;
    private readonly IModelRepository _modelRepository;
    /// <summary>
    /// Cache of property lists; the update and upload paths remove its "ModelPropList" entry after
    /// writing.
    /// </summary>
    private readonly IDistributedCache<List<ModelPropCacheDto>> _modelPropCache;

    public ModelPropAppService(IModelPropRepository repository, IModelRepository modelRepository, IDistributedCache<List<ModelPropCacheDto>> modelPropCache)
        : base(repository)
    {
        _repository = repository;
        _modelPropRepository = repository;
        _modelRepository = modelRepository;
        _modelPropCache = modelPropCache;
    }

    /// <summary>
    /// A null or blank filter returns the query unchanged. Otherwise a row matches when any listed
    /// column contains the text, ignoring case; the Guid Id is compared as a string.
    /// </summary>
    private static IQueryable<ModelProp> FilterByInputFilter(IQueryable<ModelProp> query, string inputFilter)
    {
        if (string.IsNullOrWhiteSpace(inputFilter))
            return query;

        var fields = new[] { "Id", "ModuleName", "ModelName", "PropName", "PropLabel" };
        return query.Where(LambdaExpressionBuilder.GetCommonFilterExpression<ModelProp>(fields, inputFilter));
    }

    /// <summary>
    /// Loads every property with the given numeric model type, in whatever order the repository
    /// returns them.
    /// </summary>
    private async Task<List<ModelPropDto>> GetModelPropListByModelTypeAsync(int modelType) =>
        ObjectMapper.Map<List<ModelProp>, List<ModelPropDto>>(await _repository.GetListAsync(x => x.ModelType == modelType));

    /// <summary>Every stored property, each with ModelType "ModuleName.ModelName", for the cache.</summary>
    private async Task<List<ModelPropCacheDto>> GetModelPropsCache(string moduleName, string modelName)
    {
        var props = await _repository.GetListAsync();
        var dtos = ObjectMapper.Map<List<ModelProp>, List<ModelPropCacheDto>>(props);
        // Pairs entity and DTO by index, which relies on the mapper keeping list order and count.
        // For example, ModuleName "CommonService" with ModelName "ModelProp" gives ModelType
        // "CommonService.ModelProp".
        for (var i = 0; i < props.Count; i++)
            dtos[i].ModelType = props[i].ModuleName + "." + props[i].ModelName;
        return dtos;
    }

    /// <summary>Writes the text to {folder}/{from}/{fileName}; the setting CodeGeneration:Folder names the folder.</summary>
    private void WriteToText(StringBuilder sb, string fileName, string from)
    {
        // Without the setting, the root falls back to a relative "GeneratedCode" folder, resolved
        // against the working directory.
        var root = LazyServiceProvider.LazyGetRequiredService<IConfiguration>()["CodeGeneration:Folder"] ?? "GeneratedCode";
        // Creates any missing folders and succeeds if they already exist, so repeated calls don't
        // fail.
        var folder = Directory.CreateDirectory(Path.Combine(root, from));
        // Overwrites an existing file of the same name.
        File.WriteAllText(Path.Combine(folder.FullName, fileName), sb.ToString());
    }

    /// <summary>
    /// For example, PropName "UserName" with VFFlagReadonly true gives " formControlName='userName'
    /// readonly". The leading space lets the fragment follow a tag name directly.
    /// </summary>
    private static string Bind(ModelPropDto modelProp) =>
        " formControlName='" + modelProp.PropName.ToCamelCase() + "'" + (modelProp.VFFlagReadonly ? " readonly" : "");

    /// <summary>
    /// The PropName is used unchanged as the localization key, with the '::' prefix the
    /// abpLocalization pipe receives.
    /// </summary>
    private static string GenerateLabel(ModelPropDto modelProp) =>
        "<mat-label>{{'::" + modelProp.PropName + "' | abpLocalization}}</mat-label>" + Environment.NewLine;

    private static string GenerateInput(ModelPropDto modelProp) =>
        "<input matInput" + Bind(modelProp) + ">" + Environment.NewLine;

    private static string GenerateSelect(ModelPropDto modelProp) =>
        "<mat-select" + Bind(modelProp) + "></mat-select>" + Environment.NewLine;

    /// <summary>
    /// The checkbox shows its localized caption inside the element rather than in a separate
    /// mat-label.
    /// </summary>
    private static string GenerateCheck(ModelPropDto modelProp) =>
        "<mat-checkbox" + Bind(modelProp) + ">{{'::" + modelProp.PropName + "' | abpLocalization}}</mat-checkbox>" + Environment.NewLine;

    private static string GenerateDatePicker(ModelPropDto modelProp)
    {
        // For example, "StartDate" gives "startDatePicker". This one reference links the input's
        // [matDatepicker], the toggle's [for] and the #reference on mat-datepicker.
        var picker = modelProp.PropName.ToCamelCase() + "Picker";
        return "<input matInput [matDatepicker]='" + picker + "'" + Bind(modelProp) + ">" + Environment.NewLine +
               "<mat-datepicker-toggle matSuffix [for]='" + picker + "'></mat-datepicker-toggle>" + Environment.NewLine +
               "<mat-datepicker #" + picker + "></mat-datepicker>" + Environment.NewLine;
    }
}

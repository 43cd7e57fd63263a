/*
 * Model property contract: CRUD; batch create, update and delete; lookups by model type or by
 * module and model name; grid header and code output; and file or data imports.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Sylavex.CommonService.ModelProps.Dtos;
using Sylavex.CommonService.Models.Dtos;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace Sylavex.CommonService.ModelProps;

public interface IModelPropAppService : ICrudAppService<ModelPropDto, Guid, GetInputDto, CreateUpdateModelPropDto, CreateUpdateModelPropDto>
{
    /// <summary>
    /// Both code generators take the int ModelType.
    /// </summary>
    Task<bool> GetGenerateAngularMaterialTableCodeAsync(int modelType);
    Task<bool> GetGenerateAngularMaterialFormCodeAsync(int modelType);
    Task<PagedResultDto<ModelPropDto>> PostList(List<CreateUpdateModelPropDto> input);
    /// <summary>
    /// changePropsString is optional here but required by UpdateByModifyAsync.
    /// </summary>
    Task<PagedResultDto<ModelPropDto>> PutList(List<ModelPropDto> input, string? changePropsString = null);
    Task<bool> DeleteManyAsync(List<ModelPropDto> input);
    Task<ModelDto> GetModelByModuleNameModelNameAsync(string moduleName, string modelName);
    Task<ModelDto> GetModelByModelTypeAsync(int modelType);
    Task<ModelPropDto> GetModelPropByModelTypeAsync(int modelType, string propName);
    Task<PagedResultDto<ModelPropTableDto>> GetListTableAsync(GetInputDto input);
    Task<PagedResultDto<ModelPropTableJavaDto>> GetListTableJavaAsync();
    Task<string> GetModelPropsJsonList(string moduleName, string modelName);
    Task<IEnumerable<ModelPropDto>> GetModelPropsJsonListNew(int modelType);
    /// <summary>
    /// flagVue3 selects title/key header fields and otherwise text/value; both forms end with an
    /// actions column.
    /// </summary>
    Task<string> GetModelPropsGridVueTable(int modelType, bool flagVue3);
    /// <summary>
    /// Takes module and model names rather than the int ModelType, because the cached props hold
    /// ModelType as a Module.Model string.
    /// </summary>
    Task<string> GetModelPropsGridArco(string moduleName, string modelName);
    Task<PagedResultDto<ModelPropDto>> UploadFileAsync(IFormFile input);
    Task<PagedResultDto<ModelPropDto>> UploadDataAsync(List<CreateUpdateModelPropDto> input);
    Task<PagedResultDto<ModelPropDto>> UpdateByModifyAsync(List<ModelPropDto> input, string changePropsString);
    Task<PagedResultDto<ModelPropDto>> UpdateManyAsync(List<ModelPropDto> input, string? changePropsString);
    /// <summary>
    /// Overloads the method above: a one-argument call with a list binds here, since the other
    /// overload also needs changePropsString. This one returns bool rather than a paged result.
    /// </summary>
    Task<bool> UpdateManyAsync(IEnumerable<ModelPropDto> dtos);
}

/*
 * Serves paged listing, bulk deletion and single-record lookups for model property records and
 * their parent model records. Listing builds one queryable from the repository, narrows it by the
 * free-text filter and by an optional JSON selection of module and model name, counts it, then
 * pages it with the request's skip and take values before mapping to DTOs. Deletion maps the
 * incoming DTOs back to entities before removing them. Each lookup takes the first match, or null,
 * from its repository and maps it.
 */
using Microsoft.AspNetCore.Authorization;
using Sylavex.CommonService.Models;
using Sylavex.CommonService.Models.Dtos;
using Sylavex.CommonService.ModelProps.Dtos;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Text.Json;
using System.Threading.Tasks;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Repositories;

namespace Sylavex.CommonService.ModelProps;

public partial class ModelPropAppService :
    CrudAppService<
        ModelProp, //The 实体类型
        ModelPropDto, //Used to show model props
        Guid, //主键的类型
        GetInputDto, //用于分页请求
        CreateUpdateModelPropDto, //新建类型
        CreateUpdateModelPropDto>, //更新类型
	IModelPropAppService
{
    // 重写 GetListAsync，支持 SelectTypes 筛选
    public override async Task<PagedResultDto<ModelPropDto>> GetListAsync(GetInputDto input)
    {
        // 先获取 Query
        var query = await _repository.GetQueryableAsync();

        // 应用 Filter（原有逻辑）
        query = FilterByInputFilter(query, input.Filter);

        // 处理 SelectTypes（JSON，按模块名和模型名筛选）
        if (!string.IsNullOrWhiteSpace(input.SelectTypes))
        {
            // JSON property names must match SelectTypesDto's names exactly, since no
            // case-insensitive options are passed.
            var selectTypesDto = JsonSerializer.Deserialize<SelectTypesDto>(input.SelectTypes);

            // Blank fields are skipped, so {"ModuleName":"Sales"} filters by module only and keeps
            // every model in that module.
            if (!string.IsNullOrWhiteSpace(selectTypesDto.ModuleName))
                query = query.Where(x => x.ModuleName == selectTypesDto.ModuleName);

            if (!string.IsNullOrWhiteSpace(selectTypesDto.ModelName))
                query = query.Where(x => x.ModelName == selectTypesDto.ModelName);
        }

        // 总数
        var totalCount = query.Count();

        // 分页查询并映射到 DTO
        var entities = query
            .Skip(input.SkipCount)
            .Take(input.MaxResultCount)
            .ToList();

        var dtos = ObjectMapper.Map<List<ModelProp>, List<ModelPropDto>>(entities);

        // totalCount is taken before Skip and Take, so it counts all matching rows: 45 matches
        // with MaxResultCount 10 return 10 items and a total of 45.
        return new PagedResultDto<ModelPropDto>(totalCount, dtos);
    }

    // 批量删除
    public async Task<bool> DeleteManyAsync(List<ModelPropDto> input)
    {
        var entities = ObjectMapper.Map<List<ModelPropDto>, List<ModelProp>>(input);
        // Passing false as autoSave leaves saving the deletions to the surrounding unit of work.
        await _repository.DeleteManyAsync(entities, false);
        
        // Returns true whatever number of entities was deleted.
        return true;
    }

    //ModelProp 相关

    //获取所有表属性
    public async Task<ModelDto> GetModelByModuleNameModelNameAsync(string moduleName, string modelName)
    {
        // Both names must match exactly, and with no ordering applied, several matches yield
        // whichever one the database returns first.
        var entity = await _modelRepository.FirstOrDefaultAsync(x => x.ModuleName == moduleName && x.ModelName == modelName);
        return ObjectMapper.Map<Model, ModelDto>(entity);
    }
    //获取所有表属性
    public async Task<ModelDto> GetModelByModelTypeAsync(int modelType)
    {
        var entity = await _modelRepository.FirstOrDefaultAsync(x => x.ModelType == modelType);
        return ObjectMapper.Map<Model, ModelDto>(entity);
    }

    //获取单个表属性
    public async Task<ModelPropDto> GetModelPropByModelTypeAsync(int modelType, string propName)
    {
        // Matches on both model type and property name, with the same first-match rule.
        var entity = await _modelPropRepository.FirstOrDefaultAsync(x => x.ModelType == modelType && x.PropName == propName);
        return ObjectMapper.Map<ModelProp, ModelPropDto>(entity);
    }

}

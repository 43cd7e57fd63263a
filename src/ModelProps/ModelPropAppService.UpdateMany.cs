/*
 * Bulk-updates stored model properties from DTOs. With a comma-separated list of property names,
 * each DTO is matched by module, model and property name, and only the listed properties are
 * copied by reflection. Without the list, or in the one-argument overload, each DTO is matched by
 * Id and mapped whole onto its entity. Matched entities are saved together, unmatched DTOs are
 * dropped, and the "ModelPropList" cache entry is then removed.
 */
using Microsoft.AspNetCore.Authorization;
using Sylavex.CommonService.ModelProps.Dtos;
using System.Text.Json;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Caching;
using Volo.Abp.Domain.Repositories;

namespace Sylavex.CommonService.ModelProps;

/// <summary>
/// 自定义UI服务
/// </summary>
public partial class ModelPropAppService : CrudAppService<ModelProp, ModelPropDto, Guid, GetInputDto, CreateUpdateModelPropDto, CreateUpdateModelPropDto>, IModelPropAppService
{
    public async Task<PagedResultDto<ModelPropDto>> UpdateManyAsync(List<ModelPropDto> input, string? changePropsString)
    {
        var entities = new List<ModelProp>();
        var queryable = await Repository.GetQueryableAsync();
        if (changePropsString != null)
        {
            // Names are matched exactly and are not trimmed, so "PropLabel, VFormNum" yields "
            // VFormNum", which matches no property. An empty string yields one empty name: nothing
            // is copied, but the row is still saved.
            var changeProps = changePropsString.Split(',');
            // 遍历输入的 ModelPropDto 列表
            foreach (var dto in input)
            {

                // Runs one query per DTO; if several stored rows share the name triple, only the
                // first is updated.
                var ent = queryable.Where(x => x.ModuleName == dto.ModuleName && x.ModelName == dto.ModelName && x.PropName == dto.PropName).FirstOrDefault();
                if (ent != null)
                {
                    // 获取 ModelProp 的类型
                    var modelPropType = ent.GetType();
                    // 获取 ModelPropDto 的类型
                    var modelPropDtoType = dto.GetType();
                    entities.Add(ent);
                    // Properties missing on either type, or lacking a public setter on the entity,
                    // are skipped.
                    foreach (var changeProp in changeProps)
                    {
                        // 获取 ModelProp 中对应的属性
                        var modelPropProperty = modelPropType.GetProperty(changeProp);
                        // 获取 ModelPropDto 中对应的属性
                        var modelPropDtoProperty = modelPropDtoType.GetProperty(changeProp);
                        // 如果 ModelPropDto 中的属性不为空，且 ModelProp 中的属性可公开写入
                        if (modelPropProperty != null && modelPropDtoProperty != null && modelPropProperty.GetSetMethod() != null)
                        {

                            // 将 ModelPropDto 中的属性值赋给 ModelProp 中的属性
                            var value = modelPropDtoProperty.GetValue(dto);
                            // Throws if the DTO value's type can't be assigned to the entity
                            // property.
                            modelPropProperty.SetValue(ent, value);
                        }


                    }

                }

            }
        }
        else
        {
            foreach (var dto in input)
            {

                var ent = queryable.Where(x => x.Id == dto.Id).FirstOrDefault();
                if (ent != null)
                {
                    ObjectMapper.Map(dto, ent);
                    entities.Add(ent);
                }


            }
        }

        // All matched entities are saved in one call; DTOs with no stored row are dropped without
        // error.
        await Repository.UpdateManyAsync(entities);


        var itemDtos = ObjectMapper.Map<List<ModelProp>, List<ModelPropDto>>(entities);
        // The entry is removed only after the save, so later readers rebuild the list from stored
        // data.
        await _modelPropCache.RemoveAsync("ModelPropList");
        // TotalCount is the number of updated rows. For example, 5 DTOs with 3 matches return 3
        // items and a total of 3.
        return new PagedResultDto<ModelPropDto>(itemDtos.Count(), itemDtos);
    }

    /// <summary>
    /// A one-argument call binds here, because the other overload's second parameter has no
    /// default.
    /// </summary>
    public async Task<bool> UpdateManyAsync(IEnumerable<ModelPropDto> dtos)
    {
        var entities = new List<ModelProp>();
        var queryable = await Repository.GetQueryableAsync();
        foreach (var dto in dtos)
        {

            var ent = queryable.Where(x => x.Id == dto.Id).FirstOrDefault();
            if (ent != null)
            {

                ObjectMapper.Map(dto, ent);
                entities.Add(ent);
            }
        }
        await Repository.UpdateManyAsync(entities);
        await _modelPropCache.RemoveAsync("ModelPropList");

        // Returns true even when no DTO matched a stored row.
        return true;
    }
}

/*
 * Adds read-only queries on top of the inherited CRUD service, and every call needs the
 * "CommonService.ModelProp" policy. The two table methods call the inherited GetListAsync and map
 * its page into table-shaped DTOs while keeping the total count. The other two query the
 * repository directly, sort by VFormNum and return mapped DTOs, either as a JSON string or as a
 * list.
 */
using Sylavex.CommonService.ModelProps.Dtos;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Volo.Abp.Application.Dtos;
using Microsoft.AspNetCore.Authorization;
using Volo.Abp.Application.Services;
using Volo.Abp.ObjectMapping;
using Volo.Abp.Domain.Repositories;

namespace Sylavex.CommonService.ModelProps
{
    [Authorize("CommonService.ModelProp")]
    public partial class ModelPropAppService : CrudAppService<ModelProp, ModelPropDto, Guid, GetInputDto, CreateUpdateModelPropDto, CreateUpdateModelPropDto>,IModelPropAppService
    {

        public async Task<PagedResultDto<ModelPropTableDto>> GetListTableAsync(GetInputDto input)
        {
            var result = await GetListAsync(input);
            // The cast to List assumes GetListAsync fills Items with a List; any other
            // IReadOnlyList implementation makes this cast throw at runtime.
            var tableDtos = ObjectMapper.Map<List<ModelPropDto>, List<ModelPropTableDto>>((List<ModelPropDto>)result.Items);
            // TotalCount comes from the unmapped query, so it counts all matches, not just the
            // mapped page.
            return new PagedResultDto<ModelPropTableDto>(result.TotalCount, tableDtos);
        }
        
        public async Task<PagedResultDto<ModelPropTableJavaDto>> GetListTableJavaAsync()
        {
            var selectTypes = new SelectTypesDto
            {
                ModuleName = "WaterSupervision"
            };

            // The module filter travels as serialized JSON in SelectTypes. MaxResultCount of 10000
            // makes one page hold up to 10000 rows.
            var input = new GetInputDto
            {
                SelectTypes = JsonSerializer.Serialize(selectTypes),
                MaxResultCount = 10000
            };

            var result = await GetListAsync(input);
            var tableDtos = ObjectMapper.Map<List<ModelPropDto>, List<ModelPropTableJavaDto>>((List<ModelPropDto>)result.Items);

            return new PagedResultDto<ModelPropTableJavaDto>(result.TotalCount, tableDtos);
        }

        //根据视图，获取业务模型，并换型为json字符串
        public async Task<string> GetModelPropsJsonList(string moduleName,string modelName)
        {
            // The repository applies the filter, and sorting happens in memory afterwards. OrderBy
            // is stable, so rows with equal VFormNum keep the repository's order.
            var props = (await _repository.GetListAsync(x => x.ModuleName == moduleName && x.ModelName == modelName)).OrderBy(x=>x.VFormNum).ToList();
            var result = ObjectMapper.Map<List<ModelProp>, List<ModelPropDto>>(props);
            // Default serializer options keep the C# property casing, and no match yields "[]".
            return JsonSerializer.Serialize(result);
        }

        //根据模型类型，获取业务模型
        public async Task<IEnumerable<ModelPropDto>> GetModelPropsJsonListNew(int modelType)
        {
            // Same load-then-sort pattern as above, but it returns objects rather than a JSON
            // string.
            var props = (await _repository.GetListAsync(x => x.ModelType == modelType)).OrderBy(x => x.VFormNum).ToList();
            return ObjectMapper.Map<List<ModelProp>, List<ModelPropDto>>(props);
           
        }
        }
}

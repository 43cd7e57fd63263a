/*
 * Brings model properties in from outside and applies field-level edits. UploadFileAsync reads a
 * tab-separated file into create DTOs, drops duplicate name triples, and creates only the
 * properties not yet stored whose model exists, taking ModelType from that model. UploadDataAsync
 * inserts the given DTOs directly. UpdateByModifyAsync loads stored rows by name and copies the
 * listed properties, translating DTO names to entity names through fields of ModelPropConsts. The
 * last two remove the "ModelPropList" cache entry after writing.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Sylavex.ClassLibrary;
using Sylavex.CommonService;
using Sylavex.CommonService.ModelProps.Dtos;
using Sylavex.CommonService.Models;
using Sylavex.CommonService.ModelProps;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Caching;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.TenantManagement;

namespace Sylavex.CommonService.ModelProps
{
    [Authorize("CommonService.ModelProp")]
    public partial class ModelPropAppService : CrudAppService<ModelProp, ModelPropDto, Guid, GetInputDto, CreateUpdateModelPropDto, CreateUpdateModelPropDto>, IModelPropAppService
    {

        public async Task<PagedResultDto<ModelPropDto>> UploadFileAsync(IFormFile input)
        {
            string moduleName = "CommonService", modelName = "ModelProp";

            // For "CommonService" and "ModelProp" the library looks up
            // Sylavex.CommonService.ModelProps.Dtos.CreateUpdateModelPropDto, and OfType keeps
            // only items of that type.
            List<CreateUpdateModelPropDto> items = SylavexClassLibrary.ImportDataFromUploadTxt(input, moduleName, modelName).OfType<CreateUpdateModelPropDto>().ToList();

            List<CreateUpdateModelPropDto> propList = new List<CreateUpdateModelPropDto>();

            foreach (var item in items)
            {
                // Keeps the first row for each module, model and property name triple; later
                // duplicates in the file are ignored.
                if (propList.Where(x => x.ModuleName == item.ModuleName && x.ModelName == item.ModelName && x.PropName == item.PropName).Count() == 0)
                    propList.Add(item);
            }

            // Loads every stored property once, so the existence check below runs in memory.
            var storedProps = (await _repository.GetQueryableAsync()).ToList();

            foreach (var item in propList)
            {
                // Items whose model isn't stored are neither created nor given a ModelType.
                var model = await _modelRepository.FirstOrDefaultAsync(x => x.ModuleName == item.ModuleName && x.ModelName == item.ModelName);

                if (model != null)
                {
                    // The model's ModelType replaces any value read from the file.
                    item.ModelType = model.ModelType;

                    var storedProp = storedProps.Where(x => x.ModuleName == item.ModuleName && x.ModelName == item.ModelName && x.PropName == item.PropName).FirstOrDefault();

                    if (storedProp == null)
                    {
                        // Properties that already exist are left as stored, not updated from the
                        // file.
                        await CreateAsync(item);
                    }
                }
            }


            // Returns the whole deduplicated list, including skipped items, so the count is the
            // number of distinct rows in the file, not the number created.
            var list = ObjectMapper.Map<List<CreateUpdateModelPropDto>, List<ModelPropDto>>(propList);

            return new PagedResultDto<ModelPropDto>(list.Count(), list);
        }

        public async Task<PagedResultDto<ModelPropDto>> UploadDataAsync(List<CreateUpdateModelPropDto> input)
        {
            var entity = ObjectMapper.Map<List<CreateUpdateModelPropDto>, List<ModelProp>>(input);
            // Inserts every item as given, with no duplicate or model check.
            await _repository.InsertManyAsync(entity);

            var list = ObjectMapper.Map<List<ModelProp>, List<ModelPropDto>>(entity);

            await _modelPropCache.RemoveAsync("ModelPropList");

            return new PagedResultDto<ModelPropDto>(list.Count(), list);
        }

        public async Task<PagedResultDto<ModelPropDto>> UpdateByModifyAsync(List<ModelPropDto> input, string changePropsString)
        {

            // Each name is tested against the input separately, so a row can load when its names
            // come from different DTOs. For example, inputs (A,M1,P1) and (B,M2,P2) also load a
            // stored (A,M2,P2).
            var dbItems = (await _repository.GetQueryableAsync()).Where(x => input.Select(t => t.ModuleName).Contains(x.ModuleName)
                                                         && input.Select(t => t.ModelName).Contains(x.ModelName)
                                                         && input.Select(t => t.PropName).Contains(x.PropName)).ToList();

            var constantsType = typeof(Sylavex.CommonService.ModelProps.Constant.ModelPropConsts);

            var changePropList = changePropsString.Split(',');

            foreach (var item in dbItems)
            {
                // This exact match also compares ModelType. Loaded rows that find no match stay
                // unchanged but are still saved and returned.
                var existItem = input.Where(x => x.ModuleName == item.ModuleName && x.ModelName == item.ModelName && x.ModelType == item.ModelType && x.PropName == item.PropName).FirstOrDefault();

                var dtoType = typeof(ModelPropDto);
                var entityType = typeof(ModelProp);


                if (existItem != null)
                {
                    object constants = Activator.CreateInstance(constantsType);


                    var dtoProperties = dtoType.GetProperties();
                    var entityProperties = entityType.GetProperties();
                    for (int i = 0; i < dtoProperties.Length; i++)
                    {
                        // Only DTO properties named exactly in the comma-separated list are
                        // copied.
                        if (changePropList.Contains(dtoProperties[i].Name))
                        {
                            // A field of ModelPropConsts named after the DTO property holds the
                            // entity property's name. If no such field exists, or the named entity
                            // property doesn't exist, this line or the SetValue below throws.
                            var entityPropName = (string)constants.GetType().GetField(dtoProperties[i].Name).GetValue(constants);

                            var entityProperty = entityProperties.FirstOrDefault(x => x.Name == entityPropName);

                            entityProperty.SetValue(item, dtoProperties[i].GetValue(existItem));
                        }

                    }

                }

            }

            // Saves every loaded row in one call, changed or not.
            await _repository.UpdateManyAsync(dbItems);

            var list = ObjectMapper.Map<List<ModelProp>, List<ModelPropDto>>(dbItems);

            await _modelPropCache.RemoveAsync("ModelPropList");

            return new PagedResultDto<ModelPropDto>(list.Count(), list);
        }
    }
}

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

            List<CreateUpdateModelPropDto> items = SylavexClassLibrary.ImportDataFromUploadTxt(input, moduleName, modelName).OfType<CreateUpdateModelPropDto>().ToList();

            List<CreateUpdateModelPropDto> ModelList = new List<CreateUpdateModelPropDto>();

            foreach (var item in items)
            {
                if (ModelList.Where(x => x.ModuleName == item.ModuleName && x.ModelName == item.ModelName && x.PropName == item.PropName).Count() == 0)
                    ModelList.Add(item);
            }

            var dbModels = (await _repository.GetQueryableAsync()).ToList();

            foreach (var item in ModelList)
            {
                var model = await _modelRepository.FirstOrDefaultAsync(x => x.ModuleName == item.ModuleName && x.ModelName == item.ModelName);

                if (model != null)
                {
                    item.ModelType = model.ModelType;

                    var model1 = dbModels.Where(x => x.ModuleName == item.ModuleName && x.ModelName == item.ModelName && x.PropName == item.PropName).FirstOrDefault();

                    if (model1 == null)
                    {
                        await CreateAsync(item);
                    }
                }
            }


            var list = ObjectMapper.Map<List<CreateUpdateModelPropDto>, List<ModelPropDto>>(ModelList);

            return new PagedResultDto<ModelPropDto>(list.Count(), list);
        }

        public async Task<PagedResultDto<ModelPropDto>> UploadDataAsync(List<CreateUpdateModelPropDto> input)
        {
            var entity = ObjectMapper.Map<List<CreateUpdateModelPropDto>, List<ModelProp>>(input);
            await _repository.InsertManyAsync(entity);

            var list = ObjectMapper.Map<List<ModelProp>, List<ModelPropDto>>(entity);

            await _modelPropCache.RemoveAsync("ModelPropList");

            return new PagedResultDto<ModelPropDto>(list.Count(), list);
        }

        public async Task<PagedResultDto<ModelPropDto>> UpdateByModifyAsync(List<ModelPropDto> input, string changePropsString)
        {

            var dbItems = (await _repository.GetQueryableAsync()).WhereIf(true, x => input.Select(t => t.ModuleName).Contains(x.ModuleName)
                                                         && input.Select(t => t.ModelName).Contains(x.ModelName)
                                                         && input.Select(t => t.PropName).Contains(x.PropName)).ToList();

            var ConstantsModule = typeof(Sylavex.CommonService.ModelProps.Constant.ModelPropConsts);

            var changePropList = changePropsString.Split(',');

            foreach (var item in dbItems)
            {
                var existItem = input.Where(x => x.ModuleName == item.ModuleName && x.ModelName == item.ModelName && x.ModelType == item.ModelType && x.PropName == item.PropName).FirstOrDefault();

                var type = (typeof(ModelPropDto));
                var type1 = (typeof(ModelProp));


                if (existItem != null)
                {
                    object ob = Activator.CreateInstance(ConstantsModule);


                    var fs = type.GetProperties();
                    var fs1 = type1.GetProperties();
                    for (int i = 0; i < fs.Length; i++)
                    {
                        if (changePropList.Contains(fs[i].Name))
                        {
                            var bpropConst = (string)ob.GetType().GetField(fs[i].Name).GetValue(ob);

                            var p = fs1.FirstOrDefault(x => x.Name == bpropConst);

                            p.SetValue(item, fs[i].GetValue(existItem));
                        }

                    }

                }

            }

            await _repository.UpdateManyAsync(dbItems);

            var list = ObjectMapper.Map<List<ModelProp>, List<ModelPropDto>>(dbItems);

            await _modelPropCache.RemoveAsync("ModelPropList");

            return new PagedResultDto<ModelPropDto>(list.Count(), list);
        }
    }
}

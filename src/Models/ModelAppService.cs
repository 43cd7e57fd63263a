/*
 * Exposes create, read, update and delete for Model records through ABP's CrudAppService, with the
 * read policy on the class and narrower policies for create, update and delete. Listing takes the
 * repository queryable and narrows it by a free-text filter, then by an optional JSON object of
 * exact module and model names. It counts the matches and then pages them, and the table variant
 * reuses that result with a different mapping. Batch create, update and delete map DTO lists and
 * pass them to the repository in one call each. Text-file import drops duplicate rows, then
 * creates new records or updates the labels of stored ones.
 */
using Sylavex.CommonService.Models;
using Sylavex.CommonService.Models.Dtos;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using System.Reflection;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using SylavexClassLibrary = Sylavex.ClassLibrary.SylavexClassLibrary;

using System.Text.Json;
using LambdaExpressionBuilder = Sylavex.ClassLibrary.LambdaExpressionBuilder;

namespace Sylavex.CommonService.Models
{
    [Authorize("CommonService.Model")]
    public class ModelAppService : CrudAppService<Model, ModelDto, Guid, GetInputDto, CreateUpdateModelDto, CreateUpdateModelDto>,
        IModelAppService
    {
        /// <summary>
        /// Kept alongside the base repository so the custom methods can call IModelRepository
        /// directly.
        /// </summary>
        private readonly IModelRepository _repository;

        /// <summary>
        /// Reading one record and listing share the class-level policy, while the create, update
        /// and delete policies below are narrower.
        /// </summary>
        protected override string GetPolicyName { get; set; } = "CommonService.Model";
        protected override string GetListPolicyName { get; set; } = "CommonService.Model";
        protected override string CreatePolicyName { get; set; } = "CommonService.Model.Create";
        protected override string UpdatePolicyName { get; set; } = "CommonService.Model.Update";
        protected override string DeletePolicyName { get; set; } = "CommonService.Model.Delete";

        public ModelAppService(IModelRepository repository)
                : base(repository)
        {
            _repository = repository;
        }

        /// <summary>
        /// The total is counted after both filters but before Skip/Take, so it covers every match.
        /// For example, 45 matches with SkipCount 20 and MaxResultCount 10 give TotalCount 45 and
        /// the 21st to 30th items.
        /// </summary>
        public override async Task<PagedResultDto<ModelDto>> GetListAsync(GetInputDto input)
        {
            var query = await _repository.GetQueryableAsync().ConfigureAwait(false);
            // input.Filter 自定义搜索
            query = FilterByInputFilter(query, input.Filter);

            // 控件搜索
            if (!string.IsNullOrWhiteSpace(input.SelectTypes))
            {
                // SelectTypes is JSON such as {"ModuleName":"CommonService","ModelName":""}. An
                // empty or whitespace value skips its condition, so each name narrows the query on
                // its own.
                var selectTypesDto = JsonSerializer.Deserialize<ModelSelectTypesDto>(input.SelectTypes);
                if (!string.IsNullOrWhiteSpace(selectTypesDto.ModuleName))
                    query = query.Where(x => x.ModuleName == selectTypesDto.ModuleName);
                if (!string.IsNullOrWhiteSpace(selectTypesDto.ModelName))
                    query = query.Where(x => x.ModelName == selectTypesDto.ModelName);
            }
            var totalCount = query.Count();
            var items = query.Skip(input.SkipCount).Take(input.MaxResultCount).ToList();
            var itemDtos = ObjectMapper.Map<List<Model>, List<ModelDto>>(items);
            return new PagedResultDto<ModelDto>(totalCount, itemDtos);
        }
        /// <summary>
        /// Shape of the SelectTypes JSON read by GetListAsync.
        /// </summary>
        private class ModelSelectTypesDto
        {
            public string ModuleName { get; set; }
            public string ModelName { get; set; }
        }
        /// <summary>
        /// Request body for PutList: Dtos holds the new values, and Props can name the only
        /// properties to copy.
        /// </summary>
        public class PutListDto
        {
            public List<ModelDto> Dtos { get; set; }
            public List<string> Props { get; set; }
        }
        public async Task<PagedResultDto<ModelTableDto>> GetListTableAsync(GetInputDto input)
        {
            var result = await GetListAsync(input).ConfigureAwait(false);
            // The cast holds because GetListAsync builds Items from a List<ModelDto>.
            var itemDtos = ObjectMapper.Map<List<ModelDto>, List<ModelTableDto>>((List<ModelDto>)result.Items);
            return new PagedResultDto<ModelTableDto>(result.TotalCount, itemDtos);
        }
        /// <summary>
        /// A blank filter returns the query unchanged; otherwise the predicate is built by
        /// LambdaExpressionBuilder from the listed property names and the filter text.
        /// </summary>
        private static IQueryable<Model> FilterByInputFilter(IQueryable<Model> query, string inputFilter)
        {
            if (string.IsNullOrWhiteSpace(inputFilter))
                return query;

            // 自定义筛选
            string[] properties = new string[]{
                "Id",
                "ModelLabel",
                "ModuleName",
                "ModelName",
            };
            Expression<Func<Model, bool>> filter = LambdaExpressionBuilder.GetCommonFilterExpression<Model>(properties, inputFilter);
            query = query.Where(filter);

            return query;
        }
        /// <summary>
        /// All rows are inserted in one InsertManyAsync call with no duplicate check, and the
        /// result count equals the input count.
        /// </summary>
        public async Task<PagedResultDto<ModelDto>> PostList(List<CreateUpdateModelDto> input)
        {
            var items = ObjectMapper.Map<List<CreateUpdateModelDto>, List<Model>>(input);
            await _repository.InsertManyAsync(items).ConfigureAwait(false);
            var itemDtos = ObjectMapper.Map<List<Model>, List<ModelDto>>(items);
            return new PagedResultDto<ModelDto>(itemDtos.Count(), itemDtos);
        }
        /// <summary>
        /// Runs in one of two modes. If Props is given, only the named properties are copied from
        /// each DTO whose Id is stored. A name is copied only if Model, ModelDto and
        /// CreateUpdateModelDto all have it and Model's property has a public setter; other names
        /// are ignored. For example, Props ["ModelLabel"] changes only the label. If Props is null,
        /// the whole DTO is mapped onto the entity.
        /// </summary>
        public async Task<PagedResultDto<ModelDto>> PutList(PutListDto input)
        {
            var changeProps = input.Props;
            var dtos = input.Dtos;
            var query = await _repository.GetQueryableAsync().ConfigureAwait(false);
            List<Model> changeList = new List<Model>();
            if (changeProps != null)
            {
                Type type = typeof(Model);
                Type dtotype = typeof(ModelDto);
                Type updatetype = typeof(CreateUpdateModelDto);
                foreach (var item in dtos)
                {
                    // Each DTO triggers its own lookup query; DTOs whose Id is not found are
                    // skipped.
                    var select = query.FirstOrDefault(x => x.Id == item.Id);
                    if (select != null)
                    {
                        changeList.Add(select);
                        foreach (var prop in changeProps)
                        {
                            PropertyInfo propinfo = type.GetProperty(prop);
                            PropertyInfo dtopropinfo = dtotype.GetProperty(prop);
                            PropertyInfo updatepropinfo = updatetype.GetProperty(prop);
                            if (propinfo != null && dtopropinfo != null && updatepropinfo != null && propinfo.GetSetMethod() != null)
                            {
                                var value = dtopropinfo.GetValue(item);
                                propinfo.SetValue(select, value);
                            }
                        }
                    }
                }
            }
            else
            {
                foreach (var dto in dtos)
                {
                    var change = query.FirstOrDefault(x => x.Id == dto.Id);
                    if (change != null)
                    {
                        ObjectMapper.Map(dto, change);
                        changeList.Add(change);
                    }
                }
            }
            // Only entities that were found are updated and returned, so the count can be lower
            // than the number of DTOs sent.
            await _repository.UpdateManyAsync(changeList).ConfigureAwait(false);
            var itemDtos = ObjectMapper.Map<List<Model>, List<ModelDto>>(changeList);
            return new PagedResultDto<ModelDto>(itemDtos.Count(), itemDtos);
        }
        public async Task<bool> DeleteList(List<ModelDto> input)
        {
            // The entities passed to DeleteManyAsync are built from the DTOs by mapping, not
            // loaded from the store. The method returns true once that call completes.
            var items = ObjectMapper.Map<List<ModelDto>, List<Model>>(input);
            await _repository.DeleteManyAsync(items).ConfigureAwait(false);
            return true;
        }
        public async Task<PagedResultDto<ModelDto>> ImportDataFromUploadTxt(IFormFile input)
        {
            string moduleName = "CommonService";
            string modelName = "Model";
            // The names passed in choose what the importer reads, and OfType drops any result that
            // is not a CreateUpdateModelDto.
            var list = SylavexClassLibrary.ImportDataFromUploadTxt(input, moduleName, modelName).OfType<CreateUpdateModelDto>().ToList();

            List<CreateUpdateModelDto> items = new List<CreateUpdateModelDto>();
            foreach (var item in list)
            {
                // The first row for each module and model name pair wins. For example, two
                // CommonService/Model rows labelled A and B keep only A.
                var found = items.Where(x => x.ModuleName == item.ModuleName && x.ModelName == item.ModelName);
                if (found.Count() == 0)
                    items.Add(item);
            }


            // Every stored model is loaded once and then matched in memory instead of queried per
            // row.
            var storedModels = (await _repository.GetQueryableAsync().ConfigureAwait(false)).ToList();
            foreach (var item in items)
            {
                Model storedModel = storedModels.Where(x => x.ModuleName == item.ModuleName && x.ModelName == item.ModelName).FirstOrDefault();
                if (storedModel == null)
                {
                    // New pairs go through the base CreateAsync, which applies the create policy.
                    await CreateAsync(item).ConfigureAwait(false);
                }
                else
                {
                    // For a pair that already exists, only the label is overwritten.
                    storedModel.ModelLabel = item.ModelLabel;
                    await _repository.UpdateAsync(storedModel).ConfigureAwait(false);
                }
            }

            // Returns the deduplicated import rows as mapped DTOs, not the stored entities.
            var itemDtos = ObjectMapper.Map<List<CreateUpdateModelDto>, List<ModelDto>>(items);
            return new PagedResultDto<ModelDto>(itemDtos.Count(), itemDtos);
        }

        public async Task<List<ModelDto>> getListByModuleName(string moduleName)
        {
            // Matches the module name exactly and returns every match without paging.
            var items = (await _repository.GetQueryableAsync().ConfigureAwait(false)).Where(x => x.ModuleName == moduleName).ToList();
            return ObjectMapper.Map<List<Model>, List<ModelDto>>(items);
        }
    }
}

/*
 * Builds JSON column definitions for front-end data grids from stored model property records. Each
 * method picks the properties of one model that are flagged for display and orders them by VTNum.
 * It maps each one to a header object, appends a trailing "actions" column and serializes the
 * list. The two Vue shapes differ only in their key names. The Arco shape reads from a cache and
 * derives a column type from the property type.
 */
using System.Threading.Tasks;
using Sylavex.CommonService.ModelProps.Dtos;
using Sylavex.CommonService;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.IO;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.AspNetCore.Authorization;
using System.Linq;
using System.Text.Json;
using System.Text.Encodings.Web;
using System.Text.Unicode;
using System.Collections.Generic;
using Volo.Abp.Caching;
using Microsoft.Extensions.Caching.Distributed;
using Volo.Abp.Domain.Repositories;
using Microsoft.AspNetCore.Http;
using SixLabors.ImageSharp;
using Sylavex.CommonService.Models;


namespace Sylavex.CommonService.ModelProps
{
    public partial class ModelPropAppService : CrudAppService<ModelProp, ModelPropDto, System.Guid, GetInputDto, CreateUpdateModelPropDto, CreateUpdateModelPropDto>, IModelPropAppService
    {
        /// <summary>
        /// When flagVue3 is true, headers use title/key as names; otherwise they use text/value,
        /// with the same filter, order and other fields.
        /// </summary>
        public async Task<string> GetModelPropsGridVueTable(int modelType, bool flagVue3)
        {
            if (flagVue3)
            {
                var queryable = await _modelPropRepository.GetQueryableAsync().ConfigureAwait(false);
                // The filter, sort and projection run as one query when ToList executes.
                var headerList = queryable
                .Where(prop => prop.ModelType == modelType && prop.VTFlagShow)
                .OrderBy(prop => prop.VTNum)
                .Select(prop => new { title = prop.PropLabel, key = prop.PropName.ToCamelCase(false, false), align = prop.VTAlign, sorable = prop.VTSorable, width = prop.VTWidth })
                .ToList();

                // This object has the same property names, order and types as the projection, so
                // it is the same anonymous type and can be added to the list; it always ends up
                // last.
                headerList.Add(new { title = "操作", key = "actions", align = "center", sorable = false, width = "" });

                //引用System.Text.Json和System.Text.Encodings.Web：
                var options = new JsonSerializerOptions();
                options.Encoder = JavaScriptEncoder.Create(UnicodeRanges.All);
                return JsonSerializer.Serialize(headerList, options);
            }
            else
            {
                var queryable = await _modelPropRepository.GetQueryableAsync().ConfigureAwait(false);
                var headerList = queryable
                .Where(prop => prop.ModelType == modelType && prop.VTFlagShow)
                .OrderBy(prop => prop.VTNum)
                .Select(prop => new { text = prop.PropLabel, value = prop.PropName.ToCamelCase(false, false), align = prop.VTAlign, sorable = prop.VTSorable, width = prop.VTWidth })
                .ToList();

                headerList.Add(new { text = "操作", value = "actions", align = "center", sorable = false, width = "" });

                //引用System.Text.Json和System.Text.Encodings.Web：
                var options = new JsonSerializerOptions();
                options.Encoder = JavaScriptEncoder.Create(UnicodeRanges.All);
                return JsonSerializer.Serialize(headerList, options);
            }

        }


        public async Task<string> GetModelPropsGridArco(string moduleName, string modelName)
        {
            // The cache key is the fixed string "ModelPropList", so the factory runs only when
            // that entry is absent; narrowing to the requested model happens after the lookup.
            var propList = await _modelPropCache.GetOrAddAsync("ModelPropList", async () =>
            {
                return await GetModelPropsCache(moduleName, modelName);
            }).ConfigureAwait(false);

            List<Header> headerList = [];

            // Here ModelType is matched against a combined string, e.g. moduleName "Crm" and
            // modelName "Order" give "Crm.Order".
            foreach (var prop in propList
            .Where(x => x.ModelType == moduleName + "." + modelName && x.VTFlagShow)
            .OrderBy(x => x.VTNum))

            {
                var headerItem = new Header { title = prop.PropLabel, key = prop.PropName.ToCamelCase(false, false) };
                // Only bool, DateTime, DateTime?, double and float get a type; any other property
                // type leaves type unset.
                if (prop.PropType == "bool") headerItem.type = "boolean";
                else if (prop.PropType == "DateTime" || prop.PropType == "DateTime?") headerItem.type = "date";
                else if (prop.PropType == "double" || prop.PropType == "float") headerItem.type = "number";
                // sorable is assigned only when VTSorable is true; otherwise it keeps Header's
                // default.
                if (prop.VTSorable) headerItem.sorable = true;
                headerList.Add(headerItem);
            }

            // The actions column sets only title and key.
            var actionsHeader = new Header { title = "操作", key = "actions" };
            headerList.Add(actionsHeader);

            //引用System.Text.Json和System.Text.Encodings.Web：
            var options = new JsonSerializerOptions();
            options.Encoder = JavaScriptEncoder.Create(UnicodeRanges.All);
            return JsonSerializer.Serialize(headerList, options);
        }

    }
}

/*
 * Model service contract: ABP CRUD over ModelDto plus bulk create, update and delete, a
 * table-shaped list, import from an uploaded file and lookup by module name.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Sylavex.CommonService.Models.Dtos;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace Sylavex.CommonService.Models;

public interface IModelAppService : ICrudAppService<ModelDto, Guid, GetInputDto, CreateUpdateModelDto, CreateUpdateModelDto>
{
    Task<PagedResultDto<ModelTableDto>> GetListTableAsync(GetInputDto input);
    Task<PagedResultDto<ModelDto>> PostList(List<CreateUpdateModelDto> input);
    Task<PagedResultDto<ModelDto>> PutList(ModelAppService.PutListDto input);
    Task<bool> DeleteList(List<ModelDto> input);
    Task<PagedResultDto<ModelDto>> ImportDataFromUploadTxt(IFormFile input);
    Task<List<ModelDto>> getListByModuleName(string moduleName);
}

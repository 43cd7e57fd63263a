/*
 * Service contracts for dictionaries and their entries: standard CRUD plus lookups and imports
 * from an uploaded file.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Sylavex.CommonService.DataDictionarys.Dtos;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace Sylavex.CommonService.DataDictionarys;

/// <summary>
/// Create and update take the same DTO type.
/// </summary>
public interface IDataDictionaryAppService : ICrudAppService<DataDictionaryDto, Guid, DataDictionaryGetListInput, CreateUpdateDataDictionaryDto, CreateUpdateDataDictionaryDto>
{
    Task<PagedResultDto<DataDictionaryDto>> GetListByModuleNameAsync(string moduleName);
    Task<PagedResultDto<DataDictionaryDto>> ImportDataFromUploadTxtAsync(IFormFile input);
}

public interface IDataDictionaryDetailAppService : ICrudAppService<DataDictionaryDetailDto, Guid, DataDictionaryDetailGetListInput, CreateUpdateDataDictionaryDetailDto, CreateUpdateDataDictionaryDetailDto>
{
    /// <summary>
    /// name is required and moduleName is optional, defaulting to null.
    /// </summary>
    Task<PagedResultDto<DataDictionaryDetailDto>> GetAllByName(string name, string? moduleName = null);
    Task<PagedResultDto<DataDictionaryDetailDto>> GetAllByPid(Guid pid);
    Task<PagedResultDto<DataDictionaryDetailDto>> GetAllByModuleNameAsync(string moduleName);
    /// <summary>
    /// The import returns a paged result of entry DTOs.
    /// </summary>
    Task<PagedResultDto<DataDictionaryDetailDto>> ImportDataFromUploadTxtAsync(IFormFile input);
}

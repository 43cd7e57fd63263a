/*
 * Contract for stored files: CRUD with GetInputDto lists, two narrower list views, upload, content
 * for a list of ids and download by id.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Sylavex.CommonService.FileStorings.Dtos;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace Sylavex.CommonService.FileStorings;

public interface IFileStoringAppService : ICrudAppService<FileStoringDto, Guid, GetInputDto, CreateUpdateFileStoringDto, CreateUpdateFileStoringDto>
{
    Task<PagedResultDto<FileStoringSelectDto>> GetListSelectAsync(GetInputDto input);
    Task<PagedResultDto<FileStoringTableDto>> GetListTableAsync(GetInputDto input);
    Task<FileStoringDto> Upload(IFormFile file);
    Task<List<FileStoringDto>> GetBlobByIdList(List<Guid> idList);
    /// <summary>
    /// Takes a file's Guid id and returns an MVC ActionResult rather than a DTO.
    /// </summary>
    Task<ActionResult> GetDownByBlobNameAsync(Guid id);
}

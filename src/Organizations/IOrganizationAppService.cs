/*
 * Organization service contract: ABP CRUD with OrganizationGetListInput as the list query, plus
 * creation, bulk delete by ids, filtered and whole-tree lists, table and select views paged by
 * GetInputDto, a table built from a list of strings, and GetNoCascadeIdName returning strings.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Sylavex.CommonService.Organizations.Dtos;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace Sylavex.CommonService.Organizations;

public interface IOrganizationAppService : ICrudAppService<OrganizationDto, Guid, OrganizationGetListInput, CreateUpdateOrganizationDto, CreateUpdateOrganizationDto>
{
    Task<OrganizationDto> CreateOrganizationAsync(CreateUpdateOrganizationDto input);
    Task DeleteList(List<Guid> ids);
    Task<List<OrganizationTableDto>> OrganizationTable(List<string> numberList);
    Task<ListResultDto<OrganizationDto>> GetListByFilter(Guid? pid, string filter);
    Task<ListResultDto<OrganizationDto>> GetListAllNodesAsync();
    Task<PagedResultDto<OrganizationDto>> GetTableSelectListAsync(GetInputDto input);
    Task<PagedResultDto<OrganizationSelectDto>> GetListSelectAsync(GetInputDto input);
    Task<PagedResultDto<OrganizationTableDto>> GetListTableAsync(GetInputDto input);
    Task<IEnumerable<string>> GetNoCascadeIdName();
}

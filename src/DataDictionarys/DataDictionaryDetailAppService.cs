/*
 * Serves dictionary detail entries, the child rows that belong to a parent dictionary through Pid,
 * with the standard CRUD operations and a few extra lookups. Listing narrows the query through
 * CreateFilteredQueryAsync before the base class pages it. Creating and importing both enforce one
 * rule: a label is unique within its parent. Lookups by dictionary name, parent id or module
 * return every matching row, sorted by Sort, without paging. The import parses an uploaded text
 * file into create DTOs and resolves each row's parent by module and name before inserting the
 * rows.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.EntityFrameworkCore;
using Sylavex.ClassLibrary;
using Sylavex.CommonService.DataDictionarys.Dtos;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading.Tasks;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories;

namespace Sylavex.CommonService.DataDictionarys;

/// <summary>
/// Every endpoint requires this base policy, in addition to the per-operation policies set below.
/// </summary>
[Authorize("CommonService.DataDictionaryDetail")]
public class DataDictionaryDetailAppService : CrudAppService<
        DataDictionaryDetail,
        DataDictionaryDetailDto,
        Guid,
        DataDictionaryDetailGetListInput,
         CreateUpdateDataDictionaryDetailDto,
         CreateUpdateDataDictionaryDetailDto>,
    IDataDictionaryDetailAppService
{
    /// <summary>
    /// This is the same repository instance passed to the base class, kept here so the custom
    /// queries can reach it.
    /// </summary>
    private readonly IDataDictionaryDetailRepository _repository;
    private readonly IRepository<DataDictionary, Guid> _dataDictionaryRepository;
    protected override string GetPolicyName { get; set; } = "CommonService.DataDictionaryDetail";
    protected override string GetListPolicyName { get; set; } = "CommonService.DataDictionaryDetail";
    /// <summary>
    /// Create, update and delete each need their own child permission, while get and list use the
    /// base one.
    /// </summary>
    protected override string CreatePolicyName { get; set; } = "CommonService.DataDictionaryDetail.Create";
    protected override string UpdatePolicyName { get; set; } = "CommonService.DataDictionaryDetail.Update";
    protected override string DeletePolicyName { get; set; } = "CommonService.DataDictionaryDetail.Delete";

    public DataDictionaryDetailAppService(IRepository<DataDictionary, Guid> dataDictionaryRepository, IDataDictionaryDetailRepository repository) : base(repository)
    {
        _dataDictionaryRepository = dataDictionaryRepository;
        _repository = repository;
    }

    public async override Task<PagedResultDto<DataDictionaryDetailDto>> GetListAsync(DataDictionaryDetailGetListInput input)
    {
        // When Filter is supplied, it overrides Pid, so a caller can pass the parent id through
        // the generic filter field.
        if (input.Filter.HasValue) input.Pid = input.Filter; 
          return  await base.GetListAsync(input);
    }

    public async override Task<DataDictionaryDetailDto> CreateAsync(CreateUpdateDataDictionaryDetailDto input)
    {
        // Throws a BusinessException if no parent dictionary has the given Pid.
        var master = await _dataDictionaryRepository.FirstOrDefaultAsync(x => x.Id == input.Pid) ?? throw new BusinessException("未找到字典！");
        // A label counts as a duplicate only within the same parent, so the same label under two
        // dictionaries is allowed.
        var select = await _repository.FirstOrDefaultAsync(x => x.Pid == input.Pid && x.Label == input.Label);
        if (select != null) throw new BusinessException("名称：" + input.Label + "字典已存在");

        return await base.CreateAsync(input);
    }

    public async Task<PagedResultDto<DataDictionaryDetailDto>> GetAllByName(string name, string? moduleName = null)
    {
        // Without moduleName, the match is by name alone; ABP's GetAsync throws when no dictionary
        // matches.
        var master=moduleName == null ? await _dataDictionaryRepository.GetAsync(x => x.Name == name) : await _dataDictionaryRepository.GetAsync(x => x.Name == name && x.ModuleName == moduleName);
        var details = await (await _repository.GetQueryableAsync()).Where(x => x.Pid == master.Id).OrderBy(x => x.Sort).ToListAsync();
        // The total count equals the number of returned items because no paging is applied.
        return new PagedResultDto<DataDictionaryDetailDto>(details.Count, ObjectMapper.Map<List<DataDictionaryDetail>, List<DataDictionaryDetailDto>>(details));
    }
    public async Task<PagedResultDto<DataDictionaryDetailDto>> GetAllByPid(Guid pid)
    {
        var details = await (await _repository.GetQueryableAsync())
            .Where(x => x.Pid == pid).OrderBy(x => x.Sort).ToListAsync();
        return new PagedResultDto<DataDictionaryDetailDto>(details.Count, ObjectMapper.Map<List<DataDictionaryDetail>, List<DataDictionaryDetailDto>>(details));
    }
    public async Task<PagedResultDto<DataDictionaryDetailDto>> GetAllByModuleNameAsync(string moduleName)
    {
        // Each dictionary in the module is matched by its id against the details loaded below.
        var dictList = await _dataDictionaryRepository.GetListAsync(x => x.ModuleName == moduleName);
        // All detail rows are loaded into memory, and the per-dictionary filtering happens in the
        // loop.
        var allDetails = await _repository.GetListAsync();

        var detailList = new List<DataDictionaryDetail>();
        foreach (var item in dictList)
        {
            // The output is grouped by dictionary in dictList order, with each group sorted by
            // Sort. For example, two dictionaries with three and two details produce five rows.
            var details = allDetails.Where(x => x.Pid == item.Id).OrderBy(x => x.Sort);
            detailList.AddRange(details);
        }

        return new PagedResultDto<DataDictionaryDetailDto>(detailList.Count, ObjectMapper.Map<List<DataDictionaryDetail>, List<DataDictionaryDetailDto>>(detailList));
    }
    protected override async Task<IQueryable<DataDictionaryDetail>> CreateFilteredQueryAsync(DataDictionaryDetailGetListInput input)
    {
        // Label and Value match as substrings, while Pid and Sort must match exactly; a filter
        // that is null or blank is not applied.
        return (await base.CreateFilteredQueryAsync(input))
        .WhereIf(input.Pid.HasValue, x => x.Pid == input.Pid)
        .WhereIf(!input.Label.IsNullOrWhiteSpace(), x => x.Label.Contains(input.Label))
        .WhereIf(!input.Value.IsNullOrWhiteSpace(), x => x.Value.Contains(input.Value))
        .WhereIf(input.Sort != null, x => x.Sort == input.Sort);
    }


    public async Task<PagedResultDto<DataDictionaryDetailDto>> ImportDataFromUploadTxtAsync(IFormFile input)
    {
        // The import checks the create permission explicitly because it does not go through
        // CreateAsync.
        await CheckCreatePolicyAsync();

        // Rows that do not parse into the create DTO type are dropped by OfType.
        var importList = SylavexClassLibrary.ImportDataFromUploadTxt(input, typeof(CreateUpdateDataDictionaryDetailDto).GetTypeInfo()).OfType<CreateUpdateDataDictionaryDetailDto>().ToList();
        var dtos = new List<CreateUpdateDataDictionaryDetailDto>();

        //查找master
        var masterList = (await _dataDictionaryRepository.GetQueryableAsync()).ToList();
        bool flagDebugImport = true;   //控制入库
        if (flagDebugImport && importList.Count > 0)
        {
            foreach (var item in importList)
            {
                // A row whose module and name match no dictionary is skipped and is not reported.
                var master = masterList.Where(x => x.ModuleName == item.ModuleName&&x.Name==item.Name).FirstOrDefault();
                if (master != null)
                {
                    item.Pid = master.Id;
                    // A row whose label already exists in the database or earlier in the file under
                    // that dictionary is skipped.
                    var select = await _repository.FirstOrDefaultAsync(x => x.Pid == item.Pid &&x.Label==item.Label);
                    if (select==null && !dtos.Any(x => x.Pid == item.Pid && x.Label == item.Label)) dtos.Add(item);
                }
            }

            // Only the accepted rows are inserted; the call still runs when none were accepted.
            await _repository.InsertManyAsync(ObjectMapper.Map<List<CreateUpdateDataDictionaryDetailDto>, List<DataDictionaryDetail>>(dtos));
        }

        // The result lists the rows that were accepted for insert, so an empty file or a file with
        // only duplicates yields a count of zero.
        var itemDtos = ObjectMapper.Map<List<CreateUpdateDataDictionaryDetailDto>, List<DataDictionaryDetailDto>>(dtos);
        return new PagedResultDto<DataDictionaryDetailDto>(itemDtos.Count(), itemDtos);
    }
}

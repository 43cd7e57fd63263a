/*
 * Exposes create, read, update and delete operations over data dictionary entries through ABP's
 * CrudAppService, and adds a name-uniqueness check on create, substring filters on list queries, a
 * lookup by exact module name, and a bulk import from an uploaded text file. List requests go
 * through GetListAsync, and the base class then calls the overridden CreateFilteredQueryAsync to
 * build the query. The import parses the file with a shared library helper, drops duplicates
 * within the file and against stored rows, and then inserts the remaining entries in one batch.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Sylavex.ClassLibrary;
using Sylavex.CommonService.DataDictionarys.Dtos;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.ObjectMapping;
using Volo.Abp.Uow;

namespace Sylavex.CommonService.DataDictionarys;

[Authorize("CommonService.DataDictionary")]
public class DataDictionaryAppService : CrudAppService<
    DataDictionary,
    DataDictionaryDto,
    Guid,
    DataDictionaryGetListInput,
    CreateUpdateDataDictionaryDto,
    CreateUpdateDataDictionaryDto>,
    IDataDictionaryAppService
{
    /// <summary>
    /// Kept alongside the base repository so the custom queries can use IDataDictionaryRepository
    /// directly.
    /// </summary>
    private readonly IDataDictionaryRepository _repository;



    /// <summary>
    /// Read and list share one policy, while create, update and delete each need their own; the
    /// import reuses the create policy.
    /// </summary>
    protected override string GetPolicyName { get; set; } = "CommonService.DataDictionary";
    protected override string GetListPolicyName { get; set; } = "CommonService.DataDictionary";
    protected override string CreatePolicyName { get; set; } = "CommonService.DataDictionary.Create";
    protected override string UpdatePolicyName { get; set; } = "CommonService.DataDictionary.Update";
    protected override string DeletePolicyName { get; set; } = "CommonService.DataDictionary.Delete";

    public DataDictionaryAppService(IDataDictionaryRepository repository)
        : base(repository)
    {
        _repository = repository;

    }

    public override async Task<DataDictionaryDto> CreateAsync(CreateUpdateDataDictionaryDto input)
    {
        // Uniqueness is checked on Name alone, across all modules, so a name already used under
        // another module is still rejected, unlike the import, which checks module and name
        // together.
        var select = await _repository.FirstOrDefaultAsync(x => x.Name == input.Name);
        if (select != null)
        {
            throw new BusinessException("名称：" + input.Name + "字典已存在");
        }

        return await base.CreateAsync(input);

    }

    public override async Task<PagedResultDto<DataDictionaryDto>> GetListAsync(DataDictionaryGetListInput input)
    {
        // Lets a generic Filter term act as the name filter when no Name is given; an explicit
        // Name takes precedence.
        if (input.Name == null && input.Filter != null) input.Name = input.Filter;
        return await base.GetListAsync(input);
    }

    public async Task<PagedResultDto<DataDictionaryDto>> GetListByModuleNameAsync(string moduleName)
    {
        // Matches the module name exactly and applies no paging, so every match is returned and
        // TotalCount equals the item count.
        var items = (await _repository.GetQueryableAsync().ConfigureAwait(false))
            .Where(x => x.ModuleName == moduleName)
            .ToList();

        var dtos = ObjectMapper.Map<List<DataDictionary>, List<DataDictionaryDto>>(items);
        
        return new PagedResultDto<DataDictionaryDto>(dtos.Count, dtos);
    }

    protected override async Task<IQueryable<DataDictionary>> CreateFilteredQueryAsync(DataDictionaryGetListInput input)
    {
        // Each filter applies only when its input is non-blank and matches by substring, so
        // ModuleName "Common" matches "CommonService".
        return (await base.CreateFilteredQueryAsync(input).ConfigureAwait(false))
                    .WhereIf(!input.ModuleName.IsNullOrWhiteSpace(), x => x.ModuleName.Contains(input.ModuleName))
                    .WhereIf(!input.Name.IsNullOrWhiteSpace(), x => x.Name.Contains(input.Name))
                    .WhereIf(!input.Description.IsNullOrWhiteSpace(), x => x.Description.Contains(input.Description));
    }
    public async Task<PagedResultDto<DataDictionaryDto>> ImportDataFromUploadTxtAsync(IFormFile input)
    {
        await CheckCreatePolicyAsync().ConfigureAwait(false);

        string moduleName = "CommonService";
        string modelName = "DataDictionary";
        var result = SylavexClassLibrary.ImportDataFromUploadTxt(input, moduleName, modelName);

        // Any parsed entries of another type are dropped without error.
        var list = result.OfType<CreateUpdateDataDictionaryDto>().ToList();

        List<CreateUpdateDataDictionaryDto> items = new List<CreateUpdateDataDictionaryDto>();

        List<CreateUpdateDataDictionaryDto> dtos = new List<CreateUpdateDataDictionaryDto>();

        // Keeps only the first entry for each Name and ModuleName pair, so two rows with the same
        // pair yield one entry.
        foreach (var item in list)
        {
            var find = items.Where(x => x.Name == item.Name && x.ModuleName == item.ModuleName);
            if (find.Count() == 0)
                items.Add(item);
        }

        bool flagDebugImport = true;
        if (flagDebugImport && items.Count > 0)
        {
            foreach (var item in items)
            {
                // Runs one query per entry, and entries already stored under the same module and
                // name are skipped rather than updated.
                var select = await _repository.FirstOrDefaultAsync(x => x.ModuleName == item.ModuleName && x.Name == item.Name).ConfigureAwait(false);
                if (select == null)
                    dtos.Add(item);
            }

            await _repository.InsertManyAsync(ObjectMapper.Map<List<CreateUpdateDataDictionaryDto>, List<DataDictionary>>(dtos)).ConfigureAwait(false);
        }

        // The result lists only the entries that were inserted, mapped from the input DTOs rather
        // than from the stored entities.
        var itemDtos = ObjectMapper.Map<List<CreateUpdateDataDictionaryDto>, List<DataDictionaryDto>>(dtos);

        return new PagedResultDto<DataDictionaryDto>(itemDtos.Count(), itemDtos);
    }
}

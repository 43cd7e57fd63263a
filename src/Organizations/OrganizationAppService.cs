/*
 * Manages organizations as a tree in which each record keeps a parent id (Pid), a dot-separated
 * CascadeId path, a slash-joined FullName and a Leaf flag. Create and update both pass through
 * ChangeOrganizationModel, which picks the sibling number and rebuilds the path and full name from
 * the parent. Update then rebuilds every descendant in CascadeId order, so each parent is
 * rewritten before its children. Most list methods show only organizations whose CascadeId
 * contains the CascadeId of an organization linked to the current user, and GetListSelectAsync and
 * GetListTableAsync only remap the page built by GetTableSelectListAsync.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Sylavex.ClassLibrary;
using Sylavex.CommonService.Commons;
using Sylavex.CommonService.Organizations.Dtos;
using Sylavex.CommonService.Users;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Text.Json;
using System.Threading.Tasks;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Identity;

namespace Sylavex.CommonService.Organizations;

/// <summary>
/// The class-level policy gates every endpoint; the create, update and delete names below are the
/// stricter policies the CRUD base class checks for those operations.
/// </summary>
[Authorize("CommonService.Organization")]
public class OrganizationAppService : CrudAppService<Organization, OrganizationDto,
        Guid, OrganizationGetListInput, CreateUpdateOrganizationDto, CreateUpdateOrganizationDto>,
    IOrganizationAppService
{
    /// <summary>
    /// Used only by OrganizationTable, to narrow a query by cascade ids.
    /// </summary>
    private CommonAppService _commonAppService;
    private readonly IOrganizationRepository _repository;
    private readonly IUserOrganizationRepository _userOrgRepository;
    protected IdentityUserManager UserManager { get; }
    protected override string GetPolicyName { get; set; } = "CommonService.Organization";
    protected override string GetListPolicyName { get; set; } = "CommonService.Organization";
    protected override string CreatePolicyName { get; set; } = "CommonService.Organization.Create";
    protected override string UpdatePolicyName { get; set; } = "CommonService.Organization.Update";
    protected override string DeletePolicyName { get; set; } = "CommonService.Organization.Delete";
    public OrganizationAppService(
        IUserOrganizationRepository userOrgRepository,
        IdentityUserManager userManager,
        CommonAppService commonAppService,
        IOrganizationRepository repository) : base(repository)
    {
        UserManager = userManager;
        _repository = repository;
        _userOrgRepository = userOrgRepository;
        _commonAppService = commonAppService;
    }
    /// <summary>
    /// Passed to FilterByCascadeIds in OrganizationTable; nothing in this class changes it.
    /// </summary>
    private bool flagCascadeId = true;
    protected override async Task<IQueryable<Organization>> CreateFilteredQueryAsync(OrganizationGetListInput input)
    {
        var query = await base.CreateFilteredQueryAsync(input).ConfigureAwait(false);
        // 增加所属机构的筛选
        if (input.CategoryId != null)
            query = query.WhereIf(input.CategoryId.HasValue, x => x.CategoryId == input.CategoryId);
        // Each WhereIf adds its condition only when that input field is set, so an empty input
        // leaves the base query unfiltered.
        query = query.WhereIf(input.Pid.HasValue,x=>x.Pid == input.Pid);
        query = query.WhereIf(!input.Name.IsNullOrWhiteSpace(), x => x.Name.Contains(input.Name));
        query = query.WhereIf(!input.FullName.IsNullOrWhiteSpace(), x => x.FullName.Contains(input.FullName));
        // A substring match on CascadeId matches the given node and its whole subtree, because
        // every descendant's path begins with its ancestor's path.
        query = query.WhereIf(!input.CascadeId.IsNullOrWhiteSpace(), x => x.CascadeId.Contains(input.CascadeId));
        return query;
    }
    /// <summary>
    /// A blank filter returns the query unchanged; otherwise one search term is matched against Id,
    /// Pid and FullName, with the matching rule built by LambdaExpressionBuilder.
    /// </summary>
    private static IQueryable<Organization> FilterByInputFilter(IQueryable<Organization> query, string inputFilter)
    {
        if (string.IsNullOrWhiteSpace(inputFilter))
            return query;
        else
        {
            var propertyNamesFilters = new string[] { nameof(Organization.Id), nameof(Organization.Pid), nameof(Organization.FullName) };
            var filter = LambdaExpressionBuilder.GetCommonFilterExpression<Organization>(propertyNamesFilters, inputFilter);
            query = query.Where(filter);
            return query;
        }
    }
    /// <summary>
    /// 创建机构
    /// </summary>
    /// <param name="input"></param>
    /// <returns></returns>
    public override async Task<OrganizationDto> CreateAsync(CreateUpdateOrganizationDto input)
    {
        // Names must be unique across the whole table, not just among siblings.
        var exist = await _repository.FirstOrDefaultAsync(_ => _.Name == input.Name).ConfigureAwait(false);
        if (exist != null)
            throw new BusinessException($"名称：{input.Name}机构已存在");
        // 保存机构
        var dto = await base.CreateAsync(input).ConfigureAwait(false);
        // 上级机构
        var parent = await _repository.FirstOrDefaultAsync(_ => _.Id == input.Pid).ConfigureAwait(false);
        // The base method returns a DTO, so the entity is loaded again to have
        // ChangeOrganizationModel set CascadeId and FullName on it.
        var item = await _repository.FirstOrDefaultAsync(x => x.Id == dto.Id).ConfigureAwait(false);
        // 建立机构之间的关系
        await ChangeOrganizationModel(item, parent).ConfigureAwait(false);
        // 增加组织机构层级
        dto.CascadeId = item.CascadeId;
        // The DTO was mapped before the path existed, which is why CascadeId is copied onto it
        // above; FullName stays as the base method mapped it.
        return dto;
    }
    [NonAction]
    [AllowAnonymous]
    public async Task<OrganizationDto> CreateOrganizationAsync(CreateUpdateOrganizationDto input)
    {
        // Does the same as CreateAsync but inserts through the repository directly; NonAction
        // keeps it off the HTTP surface, so it is callable only from other code.
        var exist = await _repository.FirstOrDefaultAsync(_ => _.Name == input.Name).ConfigureAwait(false);
        if (exist != null)
            throw new BusinessException($"名称：{input.Name}机构已存在");
        //切换模型
        var item = ObjectMapper.Map<CreateUpdateOrganizationDto, Organization>(input);
        // 保存机构
        item = await _repository.InsertAsync(item).ConfigureAwait(false);
        // 上级机构
        var parent = await _repository.FirstOrDefaultAsync(_ => _.Id == item.Pid).ConfigureAwait(false);
        // 建立机构之间的关系
        await ChangeOrganizationModel(item, parent);
        // 切换模型
        return ObjectMapper.Map<Organization, OrganizationDto>(item);
    }
    public override async Task<OrganizationDto> UpdateAsync(Guid id, CreateUpdateOrganizationDto input)
    {
        // Making an organization its own parent would form a cycle in the tree.
        if(input.Pid == id)
            throw new BusinessException("机构上级不能为当前机构！");
        var organization = await _repository.GetAsync(id).ConfigureAwait(false);
        // 如果上级机构或名称改变
        if (organization.Pid != input.Pid || organization.Name != input.Name)
        {
            var pidChanged = organization.Pid != input.Pid;
            var parent = await _repository.FirstOrDefaultAsync(_ => _.Id == input.Pid).ConfigureAwait(false);
            // Descendants are read using the old CascadeId, before any path changes. Ordering by
            // CascadeId puts each parent ahead of its children, because a path sorts before every
            // path that extends it.
            var orgs = await (await _repository.GetQueryableAsync().ConfigureAwait(false))
                .Where(_ => _.CascadeId.Contains(organization.CascadeId) && _.Id != organization.Id)
                .OrderBy(_ => _.CascadeId).ToListAsync().ConfigureAwait(false);
            // Moving a node under one of its own descendants would also form a cycle.
            if (orgs.Any(_ => _.Id == input.Pid))
                throw new BusinessException("机构上级不能为下级机构！");
            organization.Pid = input.Pid;
            organization.Name = input.Name;
            // A new sibling number is picked only when the parent changes; a rename keeps the
            // existing number. Example: moving ".0.0001." under ".0.0005.", whose highest child is
            // ".0.0005.0002.", gives ".0.0005.0003.".
            await ChangeOrganizationModel(organization, parent, pidChanged);
            // 修改下级机构
            foreach (var org in orgs)
            {
                // Direct children are rebuilt from the updated organization; a child
                // ".0.0001.0002." in the example above becomes ".0.0005.0003.0002.".
                if (org.Pid == organization.Id)
                {
                    await ChangeOrganizationModel(org, organization, false);                   
                }
                else
                {
                    // Deeper nodes find their parent in the same list, which the loop's CascadeId
                    // order has already rebuilt. If no parent is found there,
                    // ChangeOrganizationModel throws.
                    var orgParent = orgs.FirstOrDefault(q => q.Id == org.Pid);
                    await ChangeOrganizationModel(org, orgParent, false);
                }
            }
        }
        // These fields are set whether or not the hierarchy changed. No repository update call is
        // made; the changes are made on the entity returned by GetAsync.
        organization.Name = input.Name;
        organization.Sort = input.Sort;
        organization.Enabled = input.Enabled;
        return ObjectMapper.Map<Organization, OrganizationDto>(organization);
    }
    /// <summary>
    /// 批量删除机构
    /// </summary>
    /// <param name="ids"></param>
    /// <returns></returns> 
    public async Task DeleteList(List<Guid> ids)
    {
        // The delete policy is checked by hand because this method does not go through the base
        // DeleteAsync.
        await CheckPolicyAsync(DeletePolicyName);
        foreach(var id in ids)
        {
            var org = await _repository.GetAsync(id).ConfigureAwait(false);
            var parentOrg = await _repository.FirstOrDefaultAsync(_=>_.Id==org.Pid).ConfigureAwait(false);
            // Deletes the organization together with its subtree by path prefix.
            await _repository.DeleteAsync(_ => _.CascadeId.Contains(org.CascadeId)).ConfigureAwait(false);
            // The parent becomes a leaf when no child is left outside the ids in this batch, so
            // deleting several siblings at once still marks their parent correctly.
            if (parentOrg != null && !await (await _repository.GetQueryableAsync().ConfigureAwait(false)).AnyAsync(_ => _.Pid == parentOrg.Id && !ids.Contains(_.Id)).ConfigureAwait(false))
                parentOrg.Leaf = true;
        }
    }
    /// <summary>
    /// Builds its own query instead of using CreateFilteredQueryAsync, so only FullName,
    /// CategoryId, Filter and Pid are applied. Visibility is then limited to the subtrees of the
    /// user's organizations.
    /// </summary>
    public override async Task<PagedResultDto<OrganizationDto>> GetListAsync(OrganizationGetListInput input)
    {
        var query = await _repository.GetQueryableAsync().ConfigureAwait(false);
        query = query
            .WhereIf(!string.IsNullOrWhiteSpace(input.FullName), _ => _.FullName.Contains(input.FullName))
            // 增加所属机构的筛选
            .WhereIf(input.CategoryId.HasValue, x => x.CategoryId == input.CategoryId);
        query = FilterByInputFilter(query, input.Filter);
        // The user is looked up by email, and their organization links give the CascadeIds that
        // define which subtrees are visible.
        var currentUser = await UserManager.FindByEmailAsync(CurrentUser.Email).ConfigureAwait(false);
        var userOrgs = await _userOrgRepository.GetListAsync(x => x.UserId == currentUser.Id, includeDetails: false).ConfigureAwait(false);
        // 获取本机构的级联查询
        var cascadeIds = (await _repository.GetListAsync(_ => userOrgs.Select(s => s.OrganizationId).Contains(_.Id), false).ConfigureAwait(false))
            .Select(q => q.CascadeId).ToList();
        // 显示用户所在的机构及下级机构
        query = query.Where(_ => cascadeIds.Any(cascadeId => !string.IsNullOrEmpty(_.CascadeId) && _.CascadeId.Contains(cascadeId)));
        // Pid narrows the result to that organization and its descendants.
        if (input.Pid != null)
        {
            var org = await _repository.GetAsync(input.Pid.Value).ConfigureAwait(false);
            query = query.Where(_ => _.CascadeId.Contains(org.CascadeId));
        }
        // Sorting is a Dynamic LINQ string that defaults to Sort. Count runs on the unpaged query,
        // so TotalCount covers all matching rows.
        var items = await query.OrderBy(input.Sorting ?? nameof(Organization.Sort)).Skip(input.SkipCount).Take(input.MaxResultCount).ToListAsync().ConfigureAwait(false);
        var count = await query.CountAsync().ConfigureAwait(false);
        var dtos = ObjectMapper.Map<List<Organization>, List<OrganizationDto>>(items);
        return new PagedResultDto<OrganizationDto>(
               count, dtos);
    }
    /// <summary>
    /// Returns the organizations whose Name is in numberList, after the common cascade-id filter,
    /// mapped through OrganizationDto into table rows.
    /// </summary>
    public async Task<List<OrganizationTableDto>> OrganizationTable(List<string> numberList)
    {
        var query = await _repository.GetQueryableAsync().ConfigureAwait(false);
        query = await _commonAppService.FilterByCascadeIds(query, flagCascadeId).ConfigureAwait(false);
        query = query.Where(x => numberList.Contains(x.Name));
        var items = query.ToList();
        var itemDtos = ObjectMapper.Map<List<Organization>, List<OrganizationDto>>(items);
        return ObjectMapper.Map<List<OrganizationDto>, List<OrganizationTableDto>>(itemDtos);
    }
    /// <summary>
    /// 获取列表下拉表列表
    /// </summary>
    /// <param name="pid"></param>
    /// <param name="filter"></param>
    /// <returns></returns>
    public async Task<ListResultDto<OrganizationDto>> GetListByFilter(Guid? pid, string filter)
    {
        var query = await _repository.GetQueryableAsync().ConfigureAwait(false);
        // Unlike the other list methods, this one uses CurrentUser.Id directly instead of looking
        // the user up by email.
        var userOrgs = await _userOrgRepository.GetListAsync(x => x.UserId == CurrentUser.Id, includeDetails: false).ConfigureAwait(false);
        var cascadeIds = (await _repository.GetListAsync(_ => userOrgs.Select(s => s.OrganizationId).Contains(_.Id), false).ConfigureAwait(false))
            .Select(q => q.CascadeId).ToList();
        // 显示用户所在的机构及下级机构
        query = query.Where(_ => cascadeIds.Any(cascadeId => !string.IsNullOrEmpty(_.CascadeId) && _.CascadeId.Contains(cascadeId)));
        
        var items = new List<Organization>();
        // 增加机构TREESELCT的筛选功能
        if (!string.IsNullOrWhiteSpace(filter))
        {
            items = FilterByInputFilter(query, filter).ToList();
        }
        else
        {
            query = pid == null
                    ? query.Where(_ => _.Pid == null)
                    : query.Where(_ => _.Pid == pid);
            items = await query.OrderBy(_ => _.Sort).ToListAsync().ConfigureAwait(false);
        }
        var dtos = ObjectMapper.Map<List<Organization>, List<OrganizationDto>>(items);
        return new ListResultDto<OrganizationDto>(dtos);
    }
    /// <summary>
    /// 获取机构下拉表列表
    /// </summary>
    /// <returns></returns>
    public async Task<ListResultDto<OrganizationDto>> GetListAllNodesAsync()
    {
        // Returns every organization, with no restriction by the current user.
        var items = await _repository.GetListAsync(includeDetails: false).ConfigureAwait(false);
        var dtos = ObjectMapper.Map<List<Organization>, List<OrganizationDto>>(items);
        return new ListResultDto<OrganizationDto>(dtos);
    }
    /// <summary>
    /// The JSON shape of GetInputDto.SelectTypes, for example {"FlagContainDownOrg":true}.
    /// System.Text.Json matches property names case-sensitively by default.
    /// </summary>
    private class OrganizationSelectTypesDto
    {
        public bool FlagContainDownOrg { get; set; }
    }
    /// <summary>
    /// 获取列表下拉表列表
    /// </summary>
    /// <param name="input"></param>
    /// <returns></returns>
    public async Task<PagedResultDto<OrganizationDto>> GetTableSelectListAsync(GetInputDto input)
    {
        var query = await _repository.GetQueryableAsync().ConfigureAwait(false);
        var currentUser = await UserManager.FindByEmailAsync(CurrentUser.Email).ConfigureAwait(false);
        var userOrgs = await _userOrgRepository.GetListAsync(x => x.UserId == currentUser.Id, includeDetails: false).ConfigureAwait(false);
        var cascadeIds = (await _repository.GetListAsync(_ => userOrgs.Select(s => s.OrganizationId).Contains(_.Id), false).ConfigureAwait(false))
            .Select(q => q.CascadeId).ToList();
        // 如果条件为空
        if (string.IsNullOrWhiteSpace(input.Filter) && string.IsNullOrWhiteSpace(input.SelectTypes))
        {
            // 仅查询机构父机构的选项
            query = query.Where(x => x.Pid == null);
            // 查询当前机构的同级机构
            var pidCascadeIds = new List<string>();
            foreach (var cascadeId in cascadeIds)
            {
                // The first eight characters of a path such as ".0.0002.0003." are ".0.0002.",
                // which is the CascadeId of its root; duplicates are skipped so each root appears
                // once.
                var pid = cascadeId.Substring(0, 8);
                var filterCascadeIds = pidCascadeIds.Where(x => x == pid);
                if (!filterCascadeIds.Any())
                {
                    pidCascadeIds.Add(pid);
                }
            }
            query = query.Where(x => pidCascadeIds.Contains(x.CascadeId));
        }
        else
        {
            // When only Filter is set, the search is not limited by the user's organizations.
            query = FilterByInputFilter(query, input.Filter);
            // 用户如果有下层机构选项，增加多显示下级机构的选项
            var inputTypes = new OrganizationSelectTypesDto();
            if (!string.IsNullOrWhiteSpace(input.SelectTypes))
            {
                inputTypes = JsonSerializer.Deserialize<OrganizationSelectTypesDto>(input.SelectTypes);
                if (inputTypes.FlagContainDownOrg)
                {
                    // A true flag shows the user's organizations together with their whole
                    // subtrees.
                    query = query.Where(x => cascadeIds.Any(cascadeId => !string.IsNullOrEmpty(x.CascadeId) && x.CascadeId.Contains(cascadeId)));
                }               
                if(!inputTypes.FlagContainDownOrg)
                {
                    // A false flag keeps only the user's own organizations and their direct
                    // children, since orgId is compared with both Id and Pid.
                    query = query.Where(x => cascadeIds.Any(cascadeId => !string.IsNullOrEmpty(x.CascadeId) && x.CascadeId.Contains(cascadeId)));
                    var orgIds = userOrgs.Select(s => s.OrganizationId);
                    query = query.Where(x => orgIds.Any(orgId => orgId == x.Id || orgId == x.Pid));
                }
            }
        }
        var items = await query.OrderBy(input.Sorting ?? nameof(Organization.Sort))
            .Skip(input.SkipCount).Take(input.MaxResultCount).ToListAsync().ConfigureAwait(false);
        var count = await query.CountAsync().ConfigureAwait(false);
        var dtos = ObjectMapper.Map<List<Organization>, List<OrganizationDto>>(items);
        return new PagedResultDto<OrganizationDto>(
               count, dtos);
    }
    /// <summary>
    /// 获取列表下拉表列表
    /// </summary>
    /// <param name="input"></param>
    /// <returns></returns>
    public async Task<PagedResultDto<OrganizationSelectDto>> GetListSelectAsync(GetInputDto input)
    {
        // Reuses the paged query and keeps its TotalCount; only the item type changes.
        var result = await GetTableSelectListAsync(input).ConfigureAwait(false);
        var itemDtos = ObjectMapper.Map<List<OrganizationDto>, List<OrganizationSelectDto>>(result.Items.ToList());
        return new PagedResultDto<OrganizationSelectDto>(
               result.TotalCount, itemDtos);
    }
    /// <summary>
    /// 获取列表下拉表列表
    /// </summary>
    /// <param name="input"></param>
    /// <returns></returns>
    public async Task<PagedResultDto<OrganizationTableDto>> GetListTableAsync(GetInputDto input)
    {
        // Same reuse as GetListSelectAsync, mapped to table rows instead.
        var result = await GetTableSelectListAsync(input).ConfigureAwait(false);
        var itemDtos = ObjectMapper.Map<List<OrganizationDto>, List<OrganizationTableDto>>(result.Items.ToList());
        return new PagedResultDto<OrganizationTableDto>(
               result.TotalCount, itemDtos);
    }
    /// <summary>
    /// 切换机构数据模型
    /// </summary>
    /// <param name="org"></param>
    /// <param name="parent"></param>
    /// <param name="checkLevel"></param>
    /// <returns></returns>
    /// <exception cref="BusinessException"></exception>
    private async Task ChangeOrganizationModel(Organization org, Organization parent, bool checkLevel = true)
    {
        // 机构层级
        var cascadeId = org.CascadeId == null ? 1 : int.Parse(org.CascadeId!.TrimEnd('.').Split('.').Last());
        if (checkLevel)
        {
            // 父机构状态
            if (parent != null && parent.Leaf)
                parent.Leaf = false;
            // 同级机构最后的层级
            var lastLevel = await (await _repository.GetQueryableAsync().ConfigureAwait(false)).Where(_ => _.Pid == org.Pid && _.Id != org.Id).OrderByDescending(_ => _.CascadeId).FirstOrDefaultAsync().ConfigureAwait(false);
            cascadeId = lastLevel == null ? 1 : int.Parse(lastLevel.CascadeId!.TrimEnd('.').Split('.').Last()) + 1;
        }       
        if (org.Pid != null)
        {
            if (parent == null)
                throw new BusinessException("上级机构查询错误！");
            org.CascadeId = parent.CascadeId + cascadeId.ToString("0000") + ".";
            org.FullName = parent.FullName + "/" + org.Name;
        }
        else
        {
            org.CascadeId = ".0." + cascadeId.ToString("0000") + ".";
            org.FullName = org.Name;
        }
    }
    /// <summary>
    /// Lists the names of organizations that have no CascadeId, meaning they never went through
    /// ChangeOrganizationModel.
    /// </summary>
    public async Task<IEnumerable<string>> GetNoCascadeIdName()
    {
        var query = await _repository.GetQueryableAsync().ConfigureAwait(false);
        var items = query.Where(x => x.CascadeId == null).ToList();
        return items.Select(x => x.Name);
    }
}

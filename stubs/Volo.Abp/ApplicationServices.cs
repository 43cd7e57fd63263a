// Stand-in for ABP's application service base classes (Volo.Abp.Ddd.Application), written from
// their callers: ApplicationService, CrudAppService and the policy checks they make.
using System.Linq.Dynamic.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Authorization;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.MultiTenancy;
using Volo.Abp.ObjectMapping;
using Volo.Abp.Users;

namespace Volo.Abp.Application.Services;

public interface IApplicationService : IRemoteService { }

public interface ICrudAppService<TEntityDto, in TKey, in TGetListInput, in TCreateInput, in TUpdateInput> : IApplicationService
{
    Task<TEntityDto> GetAsync(TKey id);
    Task<PagedResultDto<TEntityDto>> GetListAsync(TGetListInput input);
    Task<TEntityDto> CreateAsync(TCreateInput input);
    Task<TEntityDto> UpdateAsync(TKey id, TUpdateInput input);
    Task DeleteAsync(TKey id);
}

public abstract class ApplicationService : IApplicationService, ITransientDependency
{
    /// <summary>Set by the service registration when the service is created.</summary>
    public IAbpLazyServiceProvider LazyServiceProvider { get; set; }

    protected Type ObjectMapperContext { get; set; }
    protected Type LocalizationResource { get; set; }

    protected IObjectMapper ObjectMapper => LazyServiceProvider.LazyGetRequiredService<IObjectMapper>();
    protected ICurrentUser CurrentUser => LazyServiceProvider.LazyGetRequiredService<ICurrentUser>();
    protected ICurrentTenant CurrentTenant => LazyServiceProvider.LazyGetRequiredService<ICurrentTenant>();
    protected ILogger Logger => LazyServiceProvider.LazyGetService<ILoggerFactory>()?.CreateLogger(GetType().FullName!) ?? NullLogger.Instance;

    /// <summary>
    /// ABP runs this check through IAuthorizationService, so a registered ASP.NET Core policy name
    /// also works there; here every name goes straight to IPermissionChecker.
    /// </summary>
    protected async Task CheckPolicyAsync(string? policyName)
    {
        if (string.IsNullOrEmpty(policyName)) return;
        if (!await LazyServiceProvider.LazyGetRequiredService<IPermissionChecker>().IsGrantedAsync(policyName))
            throw new AbpAuthorizationException("Authorization failed! Given policy has not granted: " + policyName);
    }
}

public abstract class CrudAppService<TEntity, TEntityDto, TKey, TGetListInput, TCreateInput, TUpdateInput>
    : ApplicationService, ICrudAppService<TEntityDto, TKey, TGetListInput, TCreateInput, TUpdateInput>
    where TEntity : class, IEntity<TKey>
{
    protected IRepository<TEntity, TKey> Repository { get; }

    protected virtual string? GetPolicyName { get; set; }
    protected virtual string? GetListPolicyName { get; set; }
    protected virtual string? CreatePolicyName { get; set; }
    protected virtual string? UpdatePolicyName { get; set; }
    protected virtual string? DeletePolicyName { get; set; }

    protected CrudAppService(IRepository<TEntity, TKey> repository) => Repository = repository;

    public virtual async Task<TEntityDto> GetAsync(TKey id)
    {
        await CheckPolicyAsync(GetPolicyName);
        return ObjectMapper.Map<TEntity, TEntityDto>(await Repository.GetAsync(id));
    }

    public virtual async Task<PagedResultDto<TEntityDto>> GetListAsync(TGetListInput input)
    {
        await CheckPolicyAsync(GetListPolicyName);
        var query = await CreateFilteredQueryAsync(input);
        var totalCount = query.Count();
        var request = input as PagedAndSortedResultRequestDto;
        query = string.IsNullOrWhiteSpace(request?.Sorting) ? query.OrderBy(e => e.Id) : query.OrderBy(request.Sorting);
        if (request != null) query = query.Skip(request.SkipCount).Take(request.MaxResultCount);
        return new PagedResultDto<TEntityDto>(totalCount, ObjectMapper.Map<List<TEntity>, List<TEntityDto>>(query.ToList()));
    }

    public virtual async Task<TEntityDto> CreateAsync(TCreateInput input)
    {
        await CheckCreatePolicyAsync();
        // ABP's CrudAppService also sets the tenant id and, for a Guid key left empty, a new Guid;
        // this stub inserts the mapped entity as it is.
        var entity = await Repository.InsertAsync(ObjectMapper.Map<TCreateInput, TEntity>(input), autoSave: true);
        return ObjectMapper.Map<TEntity, TEntityDto>(entity);
    }

    public virtual async Task<TEntityDto> UpdateAsync(TKey id, TUpdateInput input)
    {
        await CheckPolicyAsync(UpdatePolicyName);
        var entity = await Repository.GetAsync(id);
        ObjectMapper.Map(input, entity);
        await Repository.UpdateAsync(entity, autoSave: true);
        return ObjectMapper.Map<TEntity, TEntityDto>(entity);
    }

    public virtual async Task DeleteAsync(TKey id)
    {
        await CheckPolicyAsync(DeletePolicyName);
        await Repository.DeleteAsync(id, autoSave: true);
    }

    protected virtual async Task<IQueryable<TEntity>> CreateFilteredQueryAsync(TGetListInput input) => await Repository.GetQueryableAsync();

    protected virtual Task CheckCreatePolicyAsync() => CheckPolicyAsync(CreatePolicyName);
}

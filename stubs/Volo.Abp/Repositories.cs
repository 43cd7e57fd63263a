// Stand-in for ABP's repositories (Volo.Abp.Ddd.Domain and Volo.Abp.EntityFrameworkCore), written
// from their callers: generic repositories handing every call on to EF Core's DbSet.
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Entities;
using Volo.Abp.EntityFrameworkCore;

namespace Volo.Abp.Domain.Repositories;

public interface IRepository<TEntity> where TEntity : class, IEntity
{
    Task<IQueryable<TEntity>> GetQueryableAsync();
    Task<DbSet<TEntity>> GetDbSetAsync();
    Task<List<TEntity>> GetListAsync(bool includeDetails = false);
    Task<List<TEntity>> GetListAsync(Expression<Func<TEntity, bool>> predicate, bool includeDetails = false);
    Task<TEntity?> FirstOrDefaultAsync(Expression<Func<TEntity, bool>> predicate);
    Task<TEntity> GetAsync(Expression<Func<TEntity, bool>> predicate);
    Task<TEntity> InsertAsync(TEntity entity, bool autoSave = false);
    Task InsertManyAsync(IEnumerable<TEntity> entities, bool autoSave = false);
    Task<TEntity> UpdateAsync(TEntity entity, bool autoSave = false);
    Task UpdateManyAsync(IEnumerable<TEntity> entities, bool autoSave = false);
    Task DeleteAsync(TEntity entity, bool autoSave = false);
    Task DeleteAsync(Expression<Func<TEntity, bool>> predicate, bool autoSave = false);
    Task DeleteManyAsync(IEnumerable<TEntity> entities, bool autoSave = false);
}

public interface IRepository<TEntity, TKey> : IRepository<TEntity> where TEntity : class, IEntity<TKey>
{
    Task<TEntity> GetAsync(TKey id);
    Task DeleteAsync(TKey id, bool autoSave = false);
}

public class EfCoreRepository<TEntity> : IRepository<TEntity>, ITransientDependency where TEntity : class, IEntity
{
    private readonly AbpDbContext _dbContext;

    public EfCoreRepository(AbpDbContext dbContext) => _dbContext = dbContext;

    protected DbSet<TEntity> DbSet => _dbContext.Set<TEntity>();

    public Task<IQueryable<TEntity>> GetQueryableAsync() => Task.FromResult<IQueryable<TEntity>>(DbSet);
    public Task<DbSet<TEntity>> GetDbSetAsync() => Task.FromResult(DbSet);
    /// <summary>
    /// The includeDetails flag is ignored in both list methods, while ABP's repositories then load
    /// the entity's details.
    /// </summary>
    public Task<List<TEntity>> GetListAsync(bool includeDetails = false) => DbSet.ToListAsync();
    public Task<List<TEntity>> GetListAsync(Expression<Func<TEntity, bool>> predicate, bool includeDetails = false) => DbSet.Where(predicate).ToListAsync();
    public Task<TEntity?> FirstOrDefaultAsync(Expression<Func<TEntity, bool>> predicate) => DbSet.FirstOrDefaultAsync(predicate);

    public async Task<TEntity> GetAsync(Expression<Func<TEntity, bool>> predicate) =>
        await DbSet.Where(predicate).SingleOrDefaultAsync() ?? throw new EntityNotFoundException(typeof(TEntity));

    public async Task<TEntity> InsertAsync(TEntity entity, bool autoSave = false)
    {
        SetNewId(entity);
        await DbSet.AddAsync(entity);
        await SaveAsync(autoSave);
        return entity;
    }

    public async Task InsertManyAsync(IEnumerable<TEntity> entities, bool autoSave = false)
    {
        foreach (var entity in entities) SetNewId(entity);
        await DbSet.AddRangeAsync(entities);
        await SaveAsync(autoSave);
    }

    public async Task<TEntity> UpdateAsync(TEntity entity, bool autoSave = false)
    {
        if (_dbContext.Entry(entity).State == EntityState.Detached) DbSet.Update(entity);
        await SaveAsync(autoSave);
        return entity;
    }

    public async Task UpdateManyAsync(IEnumerable<TEntity> entities, bool autoSave = false)
    {
        foreach (var entity in entities) await UpdateAsync(entity);
        await SaveAsync(autoSave);
    }

    public async Task DeleteAsync(TEntity entity, bool autoSave = false)
    {
        DbSet.Remove(entity);
        await SaveAsync(autoSave);
    }

    public async Task DeleteAsync(Expression<Func<TEntity, bool>> predicate, bool autoSave = false) =>
        await DeleteManyAsync(await DbSet.Where(predicate).ToListAsync(), autoSave);

    public async Task DeleteManyAsync(IEnumerable<TEntity> entities, bool autoSave = false)
    {
        DbSet.RemoveRange(entities);
        await SaveAsync(autoSave);
    }

    private async Task SaveAsync(bool autoSave)
    {
        if (autoSave) await _dbContext.SaveChangesAsync();
    }

    /// <summary>
    /// Gives a random Guid, where ABP fills an empty Id from its IGuidGenerator, which makes
    /// sequential Guids by default.
    /// </summary>
    private static void SetNewId(TEntity entity)
    {
        if (entity is IEntity<Guid> { Id: var id } && id == Guid.Empty)
            typeof(TEntity).GetProperty(nameof(IEntity<Guid>.Id))!.SetValue(entity, Guid.NewGuid());
    }
}

public class EfCoreRepository<TEntity, TKey> : EfCoreRepository<TEntity>, IRepository<TEntity, TKey> where TEntity : class, IEntity<TKey>
{
    public EfCoreRepository(AbpDbContext dbContext) : base(dbContext) { }

    public async Task<TEntity> GetAsync(TKey id) =>
        await DbSet.FindAsync(id) ?? throw new EntityNotFoundException(typeof(TEntity), id);

    public async Task DeleteAsync(TKey id, bool autoSave = false)
    {
        var entity = await DbSet.FindAsync(id);
        if (entity != null) await DeleteAsync(entity, autoSave);
    }
}

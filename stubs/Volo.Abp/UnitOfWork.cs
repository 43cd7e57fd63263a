// Stand-in for ABP's unit of work (Volo.Abp.Uow), written from its callers: one unit of work per
// DI scope; completing it saves the scope's DbContext, then runs what waited for the save (events).
// A transactional one holds a transaction of that DbContext, committed on completion and rolled back
// when it is disposed uncompleted.
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.EntityFrameworkCore;

namespace Volo.Abp.Uow;

[AttributeUsage(AttributeTargets.Method | AttributeTargets.Class)]
public class UnitOfWorkAttribute : Attribute { }

public interface IUnitOfWork : IDisposable
{
    void OnCompleted(Func<Task> handler);
    Task CompleteAsync();
}

/// <summary>Registered once a scope by AbpDddDomainModule.</summary>
public class UnitOfWorkManager
{
    private static readonly AsyncLocal<UnitOfWork?> AmbientUnitOfWork = new();
    private readonly IServiceProvider _serviceProvider;

    public UnitOfWorkManager(IServiceProvider serviceProvider) => _serviceProvider = serviceProvider;

    /// <summary>The unit of work that the running code is part of, whatever its scope.</summary>
    public static IUnitOfWork? Ambient => AmbientUnitOfWork.Value;

    public IUnitOfWork? Current { get; private set; }

    /// <summary>Begins the scope's unit of work; call it only where Current is null.</summary>
    public IUnitOfWork Begin(bool isTransactional = false)
    {
        var transaction = isTransactional ? _serviceProvider.GetRequiredService<AbpDbContext>().Database.BeginTransaction() : null;
        var unitOfWork = new UnitOfWork(_serviceProvider, AmbientUnitOfWork.Value, () => Current = null, transaction);
        Current = AmbientUnitOfWork.Value = unitOfWork;
        return unitOfWork;
    }

    private class UnitOfWork(IServiceProvider serviceProvider, UnitOfWork? outer, Action ended, IDbContextTransaction? transaction) : IUnitOfWork
    {
        private readonly Queue<Func<Task>> _completedHandlers = new();

        public void OnCompleted(Func<Task> handler) => _completedHandlers.Enqueue(handler);

        public async Task CompleteAsync()
        {
            await serviceProvider.GetRequiredService<AbpDbContext>().SaveChangesAsync();
            if (transaction != null) await transaction.CommitAsync();
            while (_completedHandlers.TryDequeue(out var handler)) await handler();
        }

        public void Dispose()
        {
            transaction?.Dispose();
            ended();
            AmbientUnitOfWork.Value = outer;
        }
    }

    /// <summary>Runs the action in the scope's unit of work, beginning and completing one if none runs.</summary>
    public async Task<T> RunAsync<T>(Func<Task<T>> action)
    {
        if (Current != null) return await action();
        using var unitOfWork = Begin();
        var result = await action();
        await unitOfWork.CompleteAsync();
        return result;
    }
}

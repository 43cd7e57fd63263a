// Stand-in for ABP's unit of work (Volo.Abp.Uow), written from its callers: one unit of work per
// DI scope; completing it saves the scope's DbContext, then runs what waited for the save (events).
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
    public IUnitOfWork Begin()
    {
        var unitOfWork = new UnitOfWork(_serviceProvider, AmbientUnitOfWork.Value, () => Current = null);
        Current = AmbientUnitOfWork.Value = unitOfWork;
        return unitOfWork;
    }

    private class UnitOfWork(IServiceProvider serviceProvider, UnitOfWork? outer, Action ended) : IUnitOfWork
    {
        private readonly Queue<Func<Task>> _completedHandlers = new();

        public void OnCompleted(Func<Task> handler) => _completedHandlers.Enqueue(handler);

        public async Task CompleteAsync()
        {
            await serviceProvider.GetRequiredService<AbpDbContext>().SaveChangesAsync();
            while (_completedHandlers.TryDequeue(out var handler)) await handler();
        }

        public void Dispose()
        {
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

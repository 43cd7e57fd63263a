// Stand-in for ABP's distributed event bus (Volo.Abp.EventBus), written from its callers. Events
// are delivered in-process: each handler runs in its own DI scope and unit of work, with no
// signed-in user. An event published with onUnitOfWorkComplete waits for the running unit of work.
// A handler that fails does not stop the others; its exception is thrown once all have run.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Security.Claims;
using Volo.Abp.Uow;

namespace Volo.Abp.EventBus
{
    public interface IEventHandler { }
}

namespace Volo.Abp.EventBus.Distributed
{
    using Volo.Abp.EventBus;

    public interface IDistributedEventHandler<in TEvent> : IEventHandler
    {
        Task HandleEventAsync(TEvent eventData);
    }

    public interface IDistributedEventBus
    {
        Task PublishAsync<TEvent>(TEvent eventData, bool onUnitOfWorkComplete = true, bool useOutbox = true) where TEvent : class;
        Task PublishAsync(Type eventType, object eventData, bool onUnitOfWorkComplete = true, bool useOutbox = true);
    }

    public class AbpDistributedEventBusOptions
    {
        /// <summary>Handler types, filled from the registered services.</summary>
        public List<Type> Handlers { get; } = new();
    }

    public class LocalDistributedEventBus : IDistributedEventBus
    {
        protected IServiceScopeFactory ScopeFactory { get; }
        protected AbpDistributedEventBusOptions Options { get; }

        public LocalDistributedEventBus(IServiceScopeFactory scopeFactory, IOptions<AbpDistributedEventBusOptions> options)
        {
            ScopeFactory = scopeFactory;
            Options = options.Value;
        }

        public Task PublishAsync<TEvent>(TEvent eventData, bool onUnitOfWorkComplete = true, bool useOutbox = true) where TEvent : class =>
            PublishAsync(typeof(TEvent), eventData, onUnitOfWorkComplete, useOutbox);

        /// <summary>
        /// useOutbox is ignored here; ABP writes the event to a configured outbox in the unit of
        /// work's database, and a background worker sends it later.
        /// </summary>
        public Task PublishAsync(Type eventType, object eventData, bool onUnitOfWorkComplete = true, bool useOutbox = true)
        {
            if (onUnitOfWorkComplete && UnitOfWorkManager.Ambient is { } unitOfWork)
            {
                unitOfWork.OnCompleted(() => SendAsync(eventType, eventData));
                return Task.CompletedTask;
            }
            return SendAsync(eventType, eventData);
        }

        protected virtual Task SendAsync(Type eventType, object eventData) => TriggerHandlersAsync(eventType, eventData);

        public IEnumerable<Type> GetHandledEventTypes() => Options.Handlers
            .SelectMany(h => h.GetInterfaces())
            .Where(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IDistributedEventHandler<>))
            .Select(i => i.GetGenericArguments()[0]).Distinct();

        public async Task TriggerHandlersAsync(Type eventType, object eventData)
        {
            var handlerInterface = typeof(IDistributedEventHandler<>).MakeGenericType(eventType);
            var exceptions = new List<Exception>();
            foreach (var handlerType in Options.Handlers.Where(handlerInterface.IsAssignableFrom))
            {
                try
                {
                    using var scope = ScopeFactory.CreateScope();
                    using var anonymous = scope.ServiceProvider.GetRequiredService<ICurrentPrincipalAccessor>().Change(null);
                    await scope.ServiceProvider.GetRequiredService<UnitOfWorkManager>().RunAsync(async () =>
                    {
                        var handler = scope.ServiceProvider.GetRequiredService(handlerType);
                        await (Task)handlerInterface.GetMethod("HandleEventAsync")!.Invoke(handler, [eventData])!;
                        return true;
                    });
                }
                catch (Exception exception)
                {
                    exceptions.Add(exception);
                }
            }
            if (exceptions.Count == 1) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Throw(exceptions[0]);
            if (exceptions.Count > 1) throw new AggregateException(exceptions);
        }
    }
}

namespace Volo.Abp.Domain.Entities.Events.Distributed
{
    public abstract class EtoBase { }

    public class EntityCreatedEto<TEntityEto>(TEntityEto entity)
    {
        public TEntityEto Entity { get; set; } = entity;
    }

    public class EntityUpdatedEto<TEntityEto>(TEntityEto entity)
    {
        public TEntityEto Entity { get; set; } = entity;
    }

    public class EntityDeletedEto<TEntityEto>(TEntityEto entity)
    {
        public TEntityEto Entity { get; set; } = entity;
    }

    public class AbpDistributedEntityEventOptions
    {
        public EntitySelectorList AutoEventSelectors { get; } = new();
        public EtoMappingDictionary EtoMappings { get; } = new();
    }

    public class EntitySelectorList : HashSet<Type>
    {
        /// <summary>
        /// Only the exact type is selected here; ABP's selector also matches types derived from
        /// TEntity.
        /// </summary>
        public void Add<TEntity>() => Add(typeof(TEntity));
    }

    public class EtoMappingDictionary : Dictionary<Type, Type>
    {
        public void Add<TEntity, TEntityEto>() => this[typeof(TEntity)] = typeof(TEntityEto);
    }
}

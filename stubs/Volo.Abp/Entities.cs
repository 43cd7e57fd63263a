// Stand-in for ABP's entity base types (Volo.Abp.Ddd.Domain), written from their callers.
namespace Volo.Abp.Domain.Entities;

public interface IEntity { }

public interface IEntity<TKey> : IEntity
{
    TKey Id { get; }
}

public abstract class Entity : IEntity { }

public abstract class Entity<TKey> : Entity, IEntity<TKey>
{
    public virtual TKey Id { get; protected set; }

    protected Entity() { }

    protected Entity(TKey id) => Id = id;
}

public class EntityNotFoundException : AbpException
{
    /// <summary>
    /// Unlike ABP's, this keeps no EntityType or Id properties, only the message.
    /// </summary>
    public EntityNotFoundException(Type entityType, object? id = null)
        : base(id == null ? $"There is no such an entity given condition. Entity type: {entityType.FullName}"
                          : $"There is no such an entity. Entity type: {entityType.FullName}, id: {id}") { }
}

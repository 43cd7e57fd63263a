// Stand-in for ABP's EF Core integration (Volo.Abp.EntityFrameworkCore), written from its callers:
// one DbContext holding the Identity and permission-grant tables, which publishes the distributed
// entity events that AbpDistributedEntityEventOptions selects once their changes are saved.
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Volo.Abp.Domain.Entities.Events.Distributed;
using Volo.Abp.EventBus.Distributed;
using Volo.Abp.Identity;
using Volo.Abp.ObjectMapping;
using Volo.Abp.PermissionManagement;

namespace Volo.Abp.EntityFrameworkCore;

public abstract class AbpDbContext : IdentityDbContext<IdentityUser, IdentityRole, Guid>
{
    private readonly IServiceProvider _serviceProvider;

    protected AbpDbContext(DbContextOptions options, IServiceProvider serviceProvider) : base(options) => _serviceProvider = serviceProvider;

    public DbSet<PermissionGrant> PermissionGrants { get; set; }

    public override async Task<int> SaveChangesAsync(bool acceptAllChangesOnSuccess, CancellationToken cancellationToken = default)
    {
        var options = _serviceProvider.GetRequiredService<IOptions<AbpDistributedEntityEventOptions>>().Value;
        // An entity that is selected but has no entry in EtoMappings publishes nothing in this
        // stub; ABP instead sends a general EntityEto naming its type and keys.
        var changes = ChangeTracker.Entries()
            .Where(e => e.State is EntityState.Added or EntityState.Modified or EntityState.Deleted
                        && options.AutoEventSelectors.Contains(e.Entity.GetType()) && options.EtoMappings.ContainsKey(e.Entity.GetType()))
            .Select(e => (e.Entity, e.State)).ToList();
        var result = await base.SaveChangesAsync(acceptAllChangesOnSuccess, cancellationToken);

        var objectMapper = _serviceProvider.GetRequiredService<IObjectMapper>();
        var eventBus = _serviceProvider.GetRequiredService<IDistributedEventBus>();
        foreach (var (entity, state) in changes)
        {
            var etoType = options.EtoMappings[entity.GetType()];
            var eventType = (state switch
            {
                EntityState.Added => typeof(EntityCreatedEto<>),
                EntityState.Modified => typeof(EntityUpdatedEto<>),
                _ => typeof(EntityDeletedEto<>)
            }).MakeGenericType(etoType);
            var eto = objectMapper.Map(entity.GetType(), etoType, entity);
            await eventBus.PublishAsync(eventType, Activator.CreateInstance(eventType, eto)!);
        }
        return result;
    }
}

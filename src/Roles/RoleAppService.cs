/*
 * Extends the ABP identity role service with a method that can republish existing roles as
 * distributed role-creation events, each carrying only the role name. The event bus is injected
 * beside the role manager and repository that the base class needs.
 */
using Microsoft.AspNetCore.Authorization;
using Sylavex.CommonService.Keycloaks;
using System.Threading.Tasks;
using Volo.Abp.EventBus.Distributed;
using Volo.Abp.Identity;

namespace Sylavex.CommonService.Roles;

public class RoleAppService : IdentityRoleAppService, IRoleAppService
{
    private readonly IDistributedEventBus _distributedEventBus;

    public RoleAppService(
        IDistributedEventBus distributedEventBus,
        IdentityRoleManager roleManager,
        IIdentityRoleRepository roleRepository)
        : base(roleManager, roleRepository)
    {
        _distributedEventBus = distributedEventBus;
    }

    public virtual async Task OldRoleHandlerAsync()
    {
        // Loads every role in one unpaged call through the base service's list method.
        var roles = (await GetAllListAsync().ConfigureAwait(false)).Items;
        bool flagDebug = false;
        if (flagDebug)
        {
            foreach (var role in roles)
            {
                // The name match is exact and case-sensitive, so only a role named exactly admin
                // is skipped. The two true arguments tell ABP to publish when the unit of work
                // completes and to use the outbox.
                if (role.Name != "admin")
                    await _distributedEventBus.PublishAsync(new IdentityRoleCreationEto { RoleName = role.Name }, true, true).ConfigureAwait(false);
            }
        }
    }
}

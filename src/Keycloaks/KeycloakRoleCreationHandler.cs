/*
 * Listens for distributed role-creation events and mirrors each role into the Keycloak realm by
 * name through IKeycloakAppService. It reads the realm's roles and creates the role only when no
 * role with exactly that name exists. Any failure is logged as a warning and then rethrown, so the
 * event bus sees the handler fail.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Volo.Abp.DependencyInjection;
using Volo.Abp.EventBus.Distributed;

namespace Sylavex.CommonService.Keycloaks
{
    public class KeycloakRoleCreationHandler : IDistributedEventHandler<IdentityRoleCreationEto>, ITransientDependency
    {
        private readonly IKeycloakAppService _keycloakService;
        private readonly ILogger<KeycloakRoleCreationHandler> _logger;

        public KeycloakRoleCreationHandler(IKeycloakAppService keycloakService,
                                           ILogger<KeycloakRoleCreationHandler> logger)
        {
            _keycloakService = keycloakService;
            _logger = logger;
        }

        public async Task HandleEventAsync(IdentityRoleCreationEto eventData)
        {
            try
            {
                // The name match is exact and case-sensitive, so a redelivered event for an
                // existing role creates nothing. The null-conditional turns a null role list into
                // a create.
                var existingRole = (await _keycloakService.GetRolesAsync().ConfigureAwait(false))?.FirstOrDefault(q => q.Name == eventData.RoleName);

                if (existingRole == null)
                {
                    await _keycloakService.CreateRoleAsync(eventData.RoleName).ConfigureAwait(false);
             
                }
            }
            catch (Exception)
            {
                _logger.LogWarning("Keycloak role creation with the name:" + eventData.RoleName + " failed!");
                throw;
            }

        }
    }




}

/*
 * Distributed event payload carrying the name of a role to create.
 */
using Volo.Abp.Domain.Entities.Events.Distributed;

namespace Sylavex.CommonService.Keycloaks
{
    public class IdentityRoleCreationEto : EtoBase
    {
        public string RoleName { get; set; }
    
    }

  
}

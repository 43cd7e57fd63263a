/*
 * Declares an empty internal class with a parameterless constructor and no behaviour.
 */
using Volo.Abp.EventBus.Distributed;

namespace Sylavex.CommonService.Keycloaks;

internal class KeycloakHandler
{
    public KeycloakHandler()
    {
    }
}

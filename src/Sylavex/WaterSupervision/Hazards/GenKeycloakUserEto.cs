using Volo.Abp.Domain.Entities.Events.Distributed;

namespace Sylavex.WaterSupervision.Hazards;

/// <summary>A contract type of the WaterSupervision service: a user's Keycloak account state.</summary>
public class GenKeycloakUserEto : EtoBase
{
    public string UserName { get; set; }
    public bool FlagKeycloakUserGen { get; set; }
}

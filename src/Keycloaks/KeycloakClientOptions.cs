/*
 * Connection settings: server URL, admin login credentials, and the realm that every Keycloak call
 * targets.
 */
namespace Sylavex.CommonService.Keycloaks
{
    public class KeycloakClientOptions
    {
        public string Url { get; set; }
        public string AdminUserName { get; set; }
        public string AdminPassword { get; set; }
        public string RealmName { get; set; }
    }
}

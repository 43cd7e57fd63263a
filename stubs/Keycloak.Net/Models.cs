// Stand-in for the model classes of the Keycloak.Net client package, written from their callers:
// the members KeycloakAppService uses, named as Keycloak's admin REST API writes them in JSON.
using System.Text.Json.Serialization;

namespace Keycloak.Net.Models.Users
{
    public class User
    {
        public string? Id { get; set; }
        [JsonPropertyName("username")] public string? UserName { get; set; }
        public string? Email { get; set; }
        public string? FirstName { get; set; }
        public bool? EmailVerified { get; set; }
        public bool? Enabled { get; set; }
        public IEnumerable<Credentials>? Credentials { get; set; }
    }

    public class Credentials
    {
        public string? Type { get; set; }
        public string? Value { get; set; }
        public bool? Temporary { get; set; }
    }
}

namespace Keycloak.Net.Models.Roles
{
    public class Role
    {
        public string? Id { get; set; }
        public string? Name { get; set; }
        public string? Description { get; set; }
    }
}

namespace Keycloak.Net.Models.RealmsAdmin
{
    public class Realm
    {
        [JsonPropertyName("realm")] public string? _Realm { get; set; }
        public int? AccessTokenLifespan { get; set; }
        public int? RefreshTokenMaxReuse { get; set; }
    }
}

namespace Keycloak.Net.Models.ProtocolMappers
{
    public class ProtocolMapper
    {
        public string? Id { get; set; }
        public string? Name { get; set; }
        public string? Protocol { get; set; }
        [JsonPropertyName("protocolMapper")] public string? _ProtocolMapper { get; set; }
        public IDictionary<string, string>? Config { get; set; }
    }
}

namespace Keycloak.Net.Models.ClientScopes
{
    using Keycloak.Net.Models.ProtocolMappers;

    public class ClientScope
    {
        public string? Id { get; set; }
        public string? Name { get; set; }
        public string? Description { get; set; }
        public string? Protocol { get; set; }
        public Attributes? Attributes { get; set; }
        public IEnumerable<ProtocolMapper>? ProtocolMappers { get; set; } = new List<ProtocolMapper>();
    }

    public class Attributes
    {
        [JsonPropertyName("consent.screen.text")] public string? ConsentScreenText { get; set; }
        [JsonPropertyName("display.on.consent.screen")] public string? DisplayOnConsentScreen { get; set; }
        [JsonPropertyName("include.in.token.scope")] public string? IncludeInTokenScope { get; set; }
    }
}

namespace Keycloak.Net.Models.Clients
{
    public class Client
    {
        public string? Id { get; set; }
        public string? ClientId { get; set; }
        public string? Name { get; set; }
        public string? Protocol { get; set; }
        public bool? Enabled { get; set; }
        public string? BaseUrl { get; set; }
        public IEnumerable<string>? RedirectUris { get; set; }
        [JsonPropertyName("frontchannelLogout")] public bool? FrontChannelLogout { get; set; }
        public bool? PublicClient { get; set; }
        public bool? ImplicitFlowEnabled { get; set; }
        public IDictionary<string, object>? Attributes { get; set; }
    }
}

// Stand-in for the KeycloakClient class of the Keycloak.Net client package, written from its
// callers: each call signs in to the master realm (password grant, client admin-cli) and calls
// Keycloak's admin REST API over HTTP.
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Keycloak.Net.Models.ClientScopes;
using Keycloak.Net.Models.Clients;
using Keycloak.Net.Models.ProtocolMappers;
using Keycloak.Net.Models.RealmsAdmin;
using Keycloak.Net.Models.Roles;
using Keycloak.Net.Models.Users;

namespace Keycloak.Net;

public class KeycloakClient
{
    private static readonly HttpClient Http = new();
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };
    private readonly string _url;
    private readonly string _userName;
    private readonly string _password;

    public KeycloakClient(string url, string userName, string password)
    {
        _url = url.TrimEnd('/');
        _userName = userName;
        _password = password;
    }

    private async Task<HttpResponseMessage> RequestAsync(HttpMethod method, string path, object? body, CancellationToken cancellationToken)
    {
        var tokenResponse = await Http.PostAsync(_url + "/realms/master/protocol/openid-connect/token", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["grant_type"] = "password", ["client_id"] = "admin-cli", ["username"] = _userName, ["password"] = _password
        }), cancellationToken);
        tokenResponse.EnsureSuccessStatusCode();
        var token = (await tokenResponse.Content.ReadFromJsonAsync<JsonElement>(cancellationToken)).GetProperty("access_token").GetString();

        var request = new HttpRequestMessage(method, _url + "/admin/realms/" + path);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (body != null) request.Content = JsonContent.Create(body, body.GetType(), options: Json);
        return await Http.SendAsync(request, cancellationToken);
    }

    private async Task<T> GetAsync<T>(string path, CancellationToken cancellationToken)
    {
        var response = await RequestAsync(HttpMethod.Get, path, null, cancellationToken);
        response.EnsureSuccessStatusCode();
        return (await response.Content.ReadFromJsonAsync<T>(Json, cancellationToken))!;
    }

    private async Task<bool> SendAsync(HttpMethod method, string path, object? body = null, CancellationToken cancellationToken = default) =>
        (await RequestAsync(method, path, body, cancellationToken)).IsSuccessStatusCode;

    private static string Query(params (string Name, string? Value)[] values) =>
        "?" + string.Join("&", values.Where(v => v.Value != null).Select(v => v.Name + "=" + Uri.EscapeDataString(v.Value!)));

    public Task<Realm> GetRealmAsync(string realm, CancellationToken cancellationToken = default) => GetAsync<Realm>(realm, cancellationToken);

    public Task<bool> UpdateRealmAsync(string realm, Realm rep, CancellationToken cancellationToken = default) => SendAsync(HttpMethod.Put, realm, rep, cancellationToken);

    public async Task<IEnumerable<User>> GetUsersAsync(string realm, string? email = null, string? search = null, string? username = null,
        CancellationToken cancellationToken = default) =>
        await GetAsync<List<User>>($"{realm}/users" + Query(("email", email), ("search", search), ("username", username)), cancellationToken);

    public Task<bool> CreateUserAsync(string realm, User user, CancellationToken cancellationToken = default) => SendAsync(HttpMethod.Post, $"{realm}/users", user, cancellationToken);

    public Task<bool> UpdateUserAsync(string realm, string userId, User user, CancellationToken cancellationToken = default) => SendAsync(HttpMethod.Put, $"{realm}/users/{userId}", user, cancellationToken);

    public Task<bool> DeleteUserAsync(string realm, string userId, CancellationToken cancellationToken = default) => SendAsync(HttpMethod.Delete, $"{realm}/users/{userId}", null, cancellationToken);

    public async Task<IEnumerable<Role>> GetRolesAsync(string realm, CancellationToken cancellationToken = default) =>
        await GetAsync<List<Role>>($"{realm}/roles", cancellationToken);

    public Task<bool> CreateRoleAsync(string realm, Role role, CancellationToken cancellationToken = default) => SendAsync(HttpMethod.Post, $"{realm}/roles", role, cancellationToken);

    public Task<bool> UpdateRoleByIdAsync(string realm, string roleId, Role role, CancellationToken cancellationToken = default) => SendAsync(HttpMethod.Put, $"{realm}/roles-by-id/{roleId}", role, cancellationToken);

    public Task<bool> DeleteRoleByIdAsync(string realm, string roleId, CancellationToken cancellationToken = default) => SendAsync(HttpMethod.Delete, $"{realm}/roles-by-id/{roleId}", null, cancellationToken);

    public Task<bool> AddRealmRoleMappingsToUserAsync(string realm, string userId, IEnumerable<Role> roles, CancellationToken cancellationToken = default) =>
        SendAsync(HttpMethod.Post, $"{realm}/users/{userId}/role-mappings/realm", roles, cancellationToken);

    public Task<bool> DeleteRealmRoleMappingsFromUserAsync(string realm, string userId, IEnumerable<Role> roles, CancellationToken cancellationToken = default) =>
        SendAsync(HttpMethod.Delete, $"{realm}/users/{userId}/role-mappings/realm", roles, cancellationToken);

    public async Task<IEnumerable<ClientScope>> GetClientScopesAsync(string realm, CancellationToken cancellationToken = default) =>
        await GetAsync<List<ClientScope>>($"{realm}/client-scopes", cancellationToken);

    public Task<bool> CreateClientScopeAsync(string realm, ClientScope clientScope, CancellationToken cancellationToken = default) =>
        SendAsync(HttpMethod.Post, $"{realm}/client-scopes", clientScope, cancellationToken);

    public Task<bool> CreateProtocolMapperAsync(string realm, string clientScopeId, ProtocolMapper protocolMapper, CancellationToken cancellationToken = default) =>
        SendAsync(HttpMethod.Post, $"{realm}/client-scopes/{clientScopeId}/protocol-mappers/models", protocolMapper, cancellationToken);

    public async Task<IEnumerable<Client>> GetClientsAsync(string realm, string? clientId = null, CancellationToken cancellationToken = default) =>
        await GetAsync<List<Client>>($"{realm}/clients" + Query(("clientId", clientId)), cancellationToken);

    public Task<bool> CreateClientAsync(string realm, Client client, CancellationToken cancellationToken = default) => SendAsync(HttpMethod.Post, $"{realm}/clients", client, cancellationToken);

    public async Task<IEnumerable<ClientScope>> GetOptionalClientScopesAsync(string realm, string clientId, CancellationToken cancellationToken = default) =>
        await GetAsync<List<ClientScope>>($"{realm}/clients/{clientId}/optional-client-scopes", cancellationToken);

    public Task<bool> UpdateOptionalClientScopeAsync(string realm, string clientId, string clientScopeId, CancellationToken cancellationToken = default) =>
        SendAsync(HttpMethod.Put, $"{realm}/clients/{clientId}/optional-client-scopes/{clientScopeId}", null, cancellationToken);
}

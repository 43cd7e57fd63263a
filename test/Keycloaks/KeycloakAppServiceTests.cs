/*
 * Tests the Keycloak service for users and realm roles against a Keycloak-compatible server that
 * KeycloakStandIn builds and starts on a free loopback port for each test. The server's URL and
 * admin credentials reach the service through the overridden Settings. This is why the server is
 * prepared and _url set before the base class initializes. Besides the service's own reads,
 * SignInRolesAsync asks for a password-grant token and reads its role claim, so role changes are
 * checked as they appear in a fresh token. The last test publishes role-creation events and
 * expects one role per name.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using Keycloak.Net.Models.Roles;
using Keycloak.Net.Models.Users;
using Microsoft.AspNetCore.Builder;
using Sylavex.CommonService.Keycloaks;
using Volo.Abp.EventBus.Distributed;
using Xunit;

namespace Sylavex.CommonService.Tests.Keycloaks;

/// <summary>KeycloakAppService against the Keycloak stand-in, started on a free loopback port.</summary>
public class KeycloakAppServiceTests : CommonServiceTestBase
{
    private WebApplication _keycloak = null!;
    private string _url = null!;

    private IKeycloakAppService Service => GetService<IKeycloakAppService>();

    /// <summary>
    /// Settings are built from _url on each read, so they carry the right port only after
    /// InitializeAsync has set it.
    /// </summary>
    protected override Dictionary<string, string?> Settings => new()
    {
        ["Keycloak:Url"] = _url, ["Keycloak:AdminUserName"] = "admin", ["Keycloak:AdminPassword"] = "Admin1!", ["Keycloak:RealmName"] = "master"
    };

    public override async Task InitializeAsync()
    {
        // Binding to port 0 makes the operating system pick a free port. The listener is stopped
        // at once so that the server can bind that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        _url = $"http://localhost:{port}";
        // The admin user name and password passed to the server match the values in Settings, so
        // the service can sign in as admin.
        _keycloak = KeycloakServer.KeycloakStandIn.Build([$"--KeycloakStandIn:Port={port}", "--KeycloakStandIn:AdminUserName=admin", "--KeycloakStandIn:AdminPassword=Admin1!"]);
        await _keycloak.StartAsync();
        await base.InitializeAsync();
    }

    public override async Task DisposeAsync()
    {
        // The base class is torn down first, while the server is still up, and the server is
        // disposed last.
        await base.DisposeAsync();
        await _keycloak.DisposeAsync();
    }

    /// <summary>The realm roles in the token that the user gets by signing in, or null if it cannot.</summary>
    private async Task<string[]?> SignInRolesAsync(string userName, string password)
    {
        using var http = new HttpClient();
        var response = await http.PostAsync(_url + "/realms/master/protocol/openid-connect/token", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["grant_type"] = "password", ["client_id"] = "SylavexWeb", ["username"] = userName, ["password"] = password, ["scope"] = "CommonService"
        }));
        // A refused sign-in, for example by a deleted user, gives null, not an empty array.
        if (!response.IsSuccessStatusCode) return null;
        // The claims are in the second dot-separated part of the JWT, in base64url. Replacing '-'
        // with '+' and '_' with '/' turns them into standard base64.
        var payload = (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("access_token").GetString()!.Split('.')[1].Replace('-', '+').Replace('_', '/');
        // Pads the length up to a multiple of 4: a length of 10 gives (4 - 2) % 4 = 2 '=' signs,
        // and a length of 12 gives (4 - 0) % 4 = 0.
        using var claims = JsonDocument.Parse(Convert.FromBase64String(payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=')));
        // The roles are sorted so comparisons do not depend on the order in the token.
        return claims.RootElement.GetProperty("role").EnumerateArray().Select(r => r.GetString()!).Order().ToArray();
    }

    [Fact]
    public async Task Users_are_searched_created_updated_and_deleted()
    {
        var user = new User { UserName = "zhang", Email = "zhang@mail.example", Enabled = true, Credentials = [new Credentials { Type = "password", Value = "Zhang1!" }] };
        Assert.True(await Service.CreateUserAsync(user));
        // Creating the same user a second time returns false instead of throwing.
        Assert.False(await Service.CreateUserAsync(user));
        // The realm already holds the admin user that the server was started with.
        Assert.Equal(["admin", "zhang"], (await Service.GetUsersAsync()).Select(u => u.UserName));
        // The uppercase search still finds the user, so search ignores case.
        var found = Assert.Single(await Service.GetUsersAsync(search: "ZHA"));
        Assert.Equal("zhang", Assert.Single(await Service.GetUsersAsync(email: "zhang@")).UserName);
        Assert.Empty(await Service.GetUsersAsync(username: "li"));
        // A new user can sign in, and its token carries an empty role list.
        Assert.Equal(Array.Empty<string>(), await SignInRolesAsync("zhang", "Zhang1!"));

        found.FirstName = "San";
        Assert.True(await Service.UpdateUserAsync(found.Id!, found));
        Assert.Equal("San", Assert.Single(await Service.GetUsersAsync(username: "zhang")).FirstName);
        Assert.True(await Service.DeleteUserAsync(found.Id!));
        // Deleting an id that is already gone returns false.
        Assert.False(await Service.DeleteUserAsync(found.Id!));
        Assert.Null(await SignInRolesAsync("zhang", "Zhang1!"));
    }

    [Fact]
    public async Task Realm_roles_and_a_users_role_mappings_show_in_its_next_token()
    {
        Assert.True(await Service.CreateRoleAsync("editor"));
        Assert.True(await Service.CreateRoleAsync("viewer"));
        var editor = (await Service.GetRolesAsync()).Single(r => r.Name == "editor");
        // A rename keeps the role's id, which later deletes the renamed role by its old handle.
        Assert.True(await Service.UpdateRoleAsync(editor.Id!, new Role { Name = "writer" }));
        // Roles are expected in name order, not creation order: writer, the former editor, now
        // comes after viewer.
        Assert.Equal(["admin", "viewer", "writer"], (await Service.GetRolesAsync()).Select(r => r.Name));

        await Service.CreateUserAsync(new User { UserName = "li", Credentials = [new Credentials { Type = "password", Value = "Li1!" }] });
        var li = (await Service.GetUsersAsync(username: "li")).Single().Id!;
        var roles = await Service.GetRolesAsync();
        // Every role except admin is mapped to the user: viewer and writer.
        Assert.True(await Service.AddRealmRolesToUserAsync(li, roles.Where(r => r.Name != "admin")));
        Assert.Equal(["viewer", "writer"], await SignInRolesAsync("li", "Li1!"));
        Assert.True(await Service.RemoveRealmRolesFromUserAsync(li, roles.Where(r => r.Name == "viewer")));
        Assert.Equal(["writer"], await SignInRolesAsync("li", "Li1!"));

        Assert.True(await Service.DeleteRoleByIdAsync(editor.Id!));
        // Deleting the role also removes it from the user's mappings, so the next token has no
        // roles.
        Assert.Equal(Array.Empty<string>(), await SignInRolesAsync("li", "Li1!"));
        Assert.Equal(["admin", "viewer"], (await Service.GetRolesAsync()).Select(r => r.Name));
    }

    [Fact]
    public async Task A_role_created_elsewhere_is_created_once_in_keycloak()
    {
        var bus = GetService<IDistributedEventBus>();
        await bus.PublishAsync(new IdentityRoleCreationEto { RoleName = "inspector" });
        // The repeated name and the existing admin role must not create duplicates, so handling a
        // creation event is expected to skip names already present.
        await bus.PublishAsync(new IdentityRoleCreationEto { RoleName = "inspector" });
        await bus.PublishAsync(new IdentityRoleCreationEto { RoleName = "admin" });
        Assert.Equal(["admin", "inspector"], (await Service.GetRolesAsync()).Select(r => r.Name));
    }
}

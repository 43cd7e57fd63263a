/*
 * Runs the service as a real ASP.NET Core host on a loopback port and sends HTTP requests to its
 * routes to check the status codes for authentication and permissions. The host is built from the
 * modules joined in CommonServiceHttpTestModule. Controllers are added from the application
 * assembly. RolesHeaderHandler is the authentication scheme, and it turns a Roles header into role
 * claims. Data lives in a shared-cache in-memory SQLite database, which survives only while some
 * connection to it is open. InitializeAsync therefore opens one before the host starts, and
 * DisposeAsync closes it last.
 */
using System.Net;
using System.Security.Claims;
using System.Text;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Sylavex.CommonService.EntityFrameworkCore;
using Volo.Abp;
using Volo.Abp.AspNetCore.Mvc;
using Volo.Abp.Modularity;
using Volo.Abp.Security.Claims;
using Xunit;

namespace Sylavex.CommonService.Tests;

/// <summary>The service's modules with its HTTP API, as the host joins them.</summary>
[DependsOn(typeof(CommonServiceApplicationModule), typeof(CommonServiceEntityFrameworkCoreModule), typeof(AbpAspNetCoreMvcModule))]
public class CommonServiceHttpTestModule : AbpModule { }

/// <summary>Signs in a caller with the roles that the Roles header names, as a token would carry them; no header, no sign-in.</summary>
public class RolesHeaderHandler(IOptionsMonitor<AuthenticationSchemeOptions> options, ILoggerFactory logger, UrlEncoder encoder)
    : AuthenticationHandler<AuthenticationSchemeOptions>(options, logger, encoder)
{
    /// <summary>
    /// For example, "admin,clerk" yields two role claims plus a fixed user-name claim. With no
    /// header the result is NoResult, so the caller stays anonymous and protected routes answer
    /// 401.
    /// </summary>
    protected override Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        if (!Request.Headers.TryGetValue("Roles", out var roles)) return Task.FromResult(AuthenticateResult.NoResult());
        var claims = roles.ToString().Split(',').Select(role => new Claim(AbpClaimTypes.Role, role)).Append(new Claim(AbpClaimTypes.UserName, "caller"));
        return Task.FromResult(AuthenticateResult.Success(new AuthenticationTicket(new ClaimsPrincipal(new ClaimsIdentity(claims, "Roles")), "Roles")));
    }
}

/// <summary>Requests to the service's routes, on a free loopback port, with the data layer on in-memory SQLite.</summary>
public class HttpApiTests : IAsyncLifetime
{
    /// <summary>
    /// Holds the in-memory database open. SQLite drops a shared in-memory database when its last
    /// connection closes.
    /// </summary>
    private SqliteConnection _keepAlive = null!;
    private WebApplication _app = null!;
    private readonly HttpClient _http = new();

    public async Task InitializeAsync()
    {
        // A new Guid in the database name gives each test instance its own database, even when
        // hosts run side by side.
        var connectionString = $"Data Source=http{Guid.NewGuid():N};Mode=Memory;Cache=Shared";
        _keepAlive = new SqliteConnection(connectionString);
        _keepAlive.Open();
        var builder = WebApplication.CreateBuilder();
        // Port 0 lets the operating system choose a free port. The real address is read back once
        // the server has started.
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        builder.Configuration.AddInMemoryCollection(new Dictionary<string, string?> { ["ConnectionStrings:Default"] = connectionString, ["Abp:Telemetry:IsEnabled"] = "false" });
        await builder.Services.AddApplicationAsync<CommonServiceHttpTestModule>();
        builder.Services.AddControllers().AddApplicationPart(typeof(CommonServiceApplicationModule).Assembly);
        // Registering "Roles" as the default scheme makes every request go through
        // RolesHeaderHandler.
        builder.Services.AddAuthentication("Roles").AddScheme<AuthenticationSchemeOptions, RolesHeaderHandler>("Roles", null);
        _app = builder.Build();
        // The ABP application is initialized on the built service provider before the pipeline is
        // set up and the server starts.
        await _app.Services.GetRequiredService<IAbpApplicationWithExternalServiceProvider>().InitializeAsync(_app.Services);
        // Authentication must come before authorization, so that the user from the Roles header is
        // known when permissions are checked.
        _app.UseAuthentication();
        _app.UseAuthorization();
        _app.MapControllers();
        await _app.StartAsync();
        _http.BaseAddress = new Uri(_app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First());
    }

    /// <summary>
    /// Disposal runs in reverse of setup. The host stops before the connection closes, so the
    /// database outlives every request.
    /// </summary>
    public async Task DisposeAsync()
    {
        _http.Dispose();
        await _app.DisposeAsync();
        _keepAlive.Dispose();
    }

    /// <summary>
    /// A null roles value sends no Roles header at all. A JSON body is always attached, even when
    /// empty.
    /// </summary>
    private async Task<HttpStatusCode> SendAsync(HttpMethod method, string url, string? roles, string body = "")
    {
        using var request = new HttpRequestMessage(method, url) { Content = new StringContent(body, Encoding.UTF8, "application/json") };
        if (roles != null) request.Headers.Add("Roles", roles);
        return (await _http.SendAsync(request)).StatusCode;
    }

    [Fact]
    public async Task Keycloak_and_model_property_upload_routes_need_their_permission()
    {
        // With no header the route answers 401. The admin role gets 200 for an empty array. The
        // clerk role is signed in but lacks the permission, so the Keycloak route answers 403
        // rather than 401.
        Assert.Equal(HttpStatusCode.Unauthorized, await SendAsync(HttpMethod.Post, "api/app/model-prop/upload-data", null, "[]"));
        Assert.Equal(HttpStatusCode.OK, await SendAsync(HttpMethod.Post, "api/app/model-prop/upload-data", "admin", "[]"));
        Assert.Equal(HttpStatusCode.Forbidden, await SendAsync(HttpMethod.Post, "api/app/keycloak/role?name=clerk", "clerk"));
    }
}

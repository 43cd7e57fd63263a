using System.Security.Claims;
using System.Text;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Sylavex.CommonService.EntityFrameworkCore;
using Sylavex.CommonService.Users;
using Volo.Abp;
using Volo.Abp.BlobStoring;
using Volo.Abp.Identity;
using Volo.Abp.Modularity;
using Volo.Abp.Security.Claims;
using Volo.Abp.Uow;
using Xunit;

namespace Sylavex.CommonService.Tests;

/// <summary>The service's modules with the data layer, on an in-memory SQLite database.</summary>
[DependsOn(typeof(CommonServiceApplicationModule), typeof(CommonServiceEntityFrameworkCoreModule))]
public class CommonServiceTestModule : AbpModule
{
    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        context.Services.Replace(ServiceDescriptor.Singleton<ICurrentPrincipalAccessor, TestPrincipalAccessor>());
        Configure<AbpBlobStoringOptions>(context.Services.GetConfiguration().GetSection("BlobStoring"));
    }
}

/// <summary>Signs in the principal that the test chose.</summary>
public class TestPrincipalAccessor : CurrentPrincipalAccessor
{
    public ClaimsPrincipal? SignedIn { get; set; }
    protected override ClaimsPrincipal? DefaultPrincipal => SignedIn;
}

/// <summary>Starts the service for each test, with the seeded admin signed in.</summary>
public abstract class CommonServiceTestBase : IAsyncLifetime
{
    private SqliteConnection _keepAlive = null!;
    private readonly List<IServiceScope> _scopes = new();
    protected IAbpApplicationWithInternalServiceProvider App { get; private set; } = null!;
    protected string Folder { get; } = Path.Combine(Path.GetTempPath(), "commonservice-tests", Guid.NewGuid().ToString("N"));

    protected virtual Dictionary<string, string?> Settings => new();

    public virtual async Task InitializeAsync()
    {
        var connectionString = $"Data Source=test{Guid.NewGuid():N};Mode=Memory;Cache=Shared";
        _keepAlive = new SqliteConnection(connectionString);
        _keepAlive.Open();
        var settings = new Dictionary<string, string?>
        {
            ["Abp:Telemetry:IsEnabled"] = "false",
            ["ConnectionStrings:Default"] = connectionString,
            ["BlobStoring:BasePath"] = Path.Combine(Folder, "blobs"),
            ["CodeGeneration:Folder"] = Path.Combine(Folder, "code")
        };
        foreach (var setting in Settings) settings[setting.Key] = setting.Value;
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(settings).Build();
        App = await AbpApplicationFactory.CreateAsync<CommonServiceTestModule>(options => options.Services.ReplaceConfiguration(configuration));
        await App.InitializeAsync();
        await SignInAsync("admin");
    }

    public virtual async Task DisposeAsync()
    {
        _scopes.ForEach(s => s.Dispose());
        await App.ShutdownAsync();
        App.Dispose();
        _keepAlive.Dispose();
        if (Directory.Exists(Folder)) Directory.Delete(Folder, true);
    }

    /// <summary>A service from a scope of its own, as one request or handler would get it.</summary>
    protected T GetService<T>() where T : notnull
    {
        var scope = App.ServiceProvider.CreateScope();
        _scopes.Add(scope);
        return scope.ServiceProvider.GetRequiredService<T>();
    }

    /// <summary>Runs the action in a scope and unit of work of its own, then saves.</summary>
    protected async Task<T> WithUnitOfWorkAsync<T>(Func<IServiceProvider, Task<T>> action)
    {
        using var scope = App.ServiceProvider.CreateScope();
        return await scope.ServiceProvider.GetRequiredService<UnitOfWorkManager>().RunAsync(() => action(scope.ServiceProvider));
    }

    /// <summary>Stores a user with no roles, named {userName}, e-mail {userName}@mail.example.</summary>
    protected Task<Guid> AddUserAsync(string userName) => WithUnitOfWorkAsync(async sp =>
    {
        var user = new IdentityUser { UserName = userName, Email = userName + "@mail.example" };
        await sp.GetRequiredService<IdentityUserManager>().CreateAsync(user);
        return user.Id;
    });

    /// <summary>Takes the permission from the admin role.</summary>
    protected Task RevokeAsync(string permission) => WithUnitOfWorkAsync(async sp =>
    {
        await sp.GetRequiredService<Volo.Abp.PermissionManagement.IPermissionManager>().SetForRoleAsync("admin", permission, false);
        return true;
    });

    /// <summary>Links the user to the organisation.</summary>
    protected Task LinkAsync(Guid userId, Guid organizationId) => WithUnitOfWorkAsync(sp =>
        sp.GetRequiredService<IUserOrganizationRepository>().InsertAsync(new UserOrganization(null, userId, organizationId)));

    /// <summary>An uploaded import file: tab-separated lines, the first naming the columns.</summary>
    protected static IFormFile ImportFile(params string[] lines)
    {
        var bytes = Encoding.UTF8.GetBytes(string.Join("\n", lines));
        return new FormFile(new MemoryStream(bytes), 0, bytes.Length, "input", "import.txt");
    }

    /// <summary>Signs in the stored user with that name, with its roles, as a token would carry them.</summary>
    protected Task SignInAsync(string userName, Guid? tenantId = null) => WithUnitOfWorkAsync(async sp =>
    {
        var userManager = sp.GetRequiredService<IdentityUserManager>();
        var user = (await userManager.FindByNameAsync(userName))!;
        var claims = new List<Claim>
        {
            new(AbpClaimTypes.UserId, user.Id.ToString()), new(AbpClaimTypes.UserName, user.UserName!), new(AbpClaimTypes.Email, user.Email!)
        };
        claims.AddRange((await userManager.GetRolesAsync(user)).Select(role => new Claim(AbpClaimTypes.Role, role)));
        if (tenantId != null) claims.Add(new Claim(AbpClaimTypes.TenantId, tenantId.ToString()!));
        ((TestPrincipalAccessor)sp.GetRequiredService<ICurrentPrincipalAccessor>()).SignedIn = new ClaimsPrincipal(new ClaimsIdentity(claims, "Test"));
        return true;
    });
}

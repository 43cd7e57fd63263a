/*
 * Registers the SQLite context and, at start-up, creates the schema and then runs the seeder
 * inside a unit of work.
 */
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp;
using Volo.Abp.EntityFrameworkCore;
using Volo.Abp.Identity.EntityFrameworkCore;
using Volo.Abp.Modularity;
using Volo.Abp.Uow;

namespace Sylavex.CommonService.EntityFrameworkCore;

/// <summary>
/// The data layer: the SQLite database that ConnectionStrings:Default names. On start it creates
/// the schema if the database has none, then runs the data seed.
/// </summary>
[DependsOn(typeof(CommonServiceDomainModule), typeof(AbpIdentityEntityFrameworkCoreModule))]
public class CommonServiceEntityFrameworkCoreModule : AbpModule
{
    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        var connectionString = context.Services.GetConfiguration().GetConnectionString("Default");
        context.Services.AddDbContext<CommonServiceDbContext>(options => options.UseSqlite(connectionString));
        // Requests for AbpDbContext resolve to the scoped CommonServiceDbContext, so repositories
        // and the seeder get the same instance within a scope.
        context.Services.AddScoped<AbpDbContext>(sp => sp.GetRequiredService<CommonServiceDbContext>());
    }

    public override async Task OnApplicationInitializationAsync(ApplicationInitializationContext context)
    {
        // The context is scoped, so start-up work runs in its own scope, which is disposed when
        // the method ends.
        using var scope = context.ServiceProvider.CreateScope();
        // EnsureCreatedAsync leaves an existing database untouched, so later entity changes are
        // not applied to it.
        await scope.ServiceProvider.GetRequiredService<CommonServiceDbContext>().Database.EnsureCreatedAsync();
        // The seeder adds grants without saving them itself; running it inside a unit of work
        // commits those changes when the work completes.
        await scope.ServiceProvider.GetRequiredService<UnitOfWorkManager>().RunAsync(async () =>
        {
            await scope.ServiceProvider.GetRequiredService<CommonServiceDataSeeder>().SeedAsync();
            return true;
        });
    }
}

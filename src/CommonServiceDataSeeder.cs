/*
 * Creates any missing roles, the admin user and the admin role's permission grants, checking each
 * by name before adding it.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Volo.Abp.DependencyInjection;
using Volo.Abp.EntityFrameworkCore;
using Volo.Abp.Identity;
using Volo.Abp.PermissionManagement;

namespace Sylavex.CommonService;

/// <summary>
/// Seeds the admin role and user (admin@abp.io), the roles that provisioning assigns, and grants the
/// admin role every permission the services name, saved with the unit of work. Seeding twice adds
/// nothing.
/// </summary>
public class CommonServiceDataSeeder(IdentityUserManager userManager, IdentityRoleManager roleManager, AbpDbContext dbContext) : ITransientDependency
{
    /// <summary>
    /// Six names times four suffixes give 24 entries, such as CommonService.Menu,
    /// CommonService.Menu.Create, .Update and .Delete; the two appended names make 26 in all.
    /// </summary>
    private static readonly string[] Permissions = new[] { "DataDictionary", "DataDictionaryDetail", "FileStoring", "Organization", "Menu", "Model" }
        .SelectMany(name => new[] { "", ".Create", ".Update", ".Delete" }.Select(action => "CommonService." + name + action))
        .Append("CommonService.ModelProp").Append("CommonService.Keycloak").ToArray();

    public async Task SeedAsync()
    {
        // The fresh id is used only when the role is missing; an existing admin role keeps its id.
        await AddRoleAsync(Guid.NewGuid(), "admin");
        // Fixed ids give these roles the same key in every database this seeds.
        await AddRoleAsync(new Guid("3a114f3b-2682-8707-7f1f-b057c014adee"), "建管-项目用户");
        await AddRoleAsync(new Guid("3a11573d-640a-c403-f687-68172d430d7c"), "建管-标段用户");

        if (await userManager.FindByNameAsync("admin") == null)
        {
            var admin = new IdentityUser { UserName = "admin", Name = "admin", Email = "admin@abp.io", EmailConfirmed = true };
            await userManager.CreateAsync(admin);
            // Needs the admin role created above, so role seeding has to run before this.
            await userManager.AddToRoleAsync(admin, "admin");
        }

        foreach (var permission in Permissions)
        {
            // Grants are matched on provider R and key admin; the check reads stored rows only, so
            // grants added in this loop stay pending in the context.
            if (!await dbContext.PermissionGrants.AnyAsync(g => g.Name == permission && g.ProviderName == "R" && g.ProviderKey == "admin"))
                dbContext.PermissionGrants.Add(new PermissionGrant { Name = permission, ProviderName = "R", ProviderKey = "admin" });
        }
    }

    private async Task AddRoleAsync(Guid id, string name)
    {
        // A role that already exists under this name is left as it is, even if its id differs.
        if (await roleManager.FindByNameAsync(name) == null)
            await roleManager.CreateAsync(new IdentityRole { Id = id, Name = name });
    }
}

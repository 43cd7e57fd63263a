// Stand-in for ABP's current user, current tenant, permission checking and permission management
// (Volo.Abp.Security, Volo.Abp.MultiTenancy, Volo.Abp.Authorization, Volo.Abp.PermissionManagement),
// written from their callers. The principal carries the claims of the sign-in server's tokens
// (sub, email, preferred_username, role, tenantid); grants are rows of the PermissionGrants table.
using System.Security.Claims;
using Microsoft.EntityFrameworkCore;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Entities;
using Volo.Abp.EntityFrameworkCore;
using Volo.Abp.Security.Claims;

namespace Volo.Abp.Security.Claims
{
    /// <summary>
    /// Fixed constants with the token's claim names; ABP's are settable properties that, except for
    /// the tenant id, default to the ClaimTypes URIs.
    /// </summary>
    public static class AbpClaimTypes
    {
        public const string UserId = "sub";
        public const string UserName = "preferred_username";
        public const string Email = "email";
        public const string Role = "role";
        public const string TenantId = "tenantid";
    }

    public interface ICurrentPrincipalAccessor
    {
        ClaimsPrincipal? Principal { get; }
        IDisposable Change(ClaimsPrincipal? principal);
    }

    /// <summary>The principal set by Change, else the one the program signs in (DefaultPrincipal).</summary>
    public class CurrentPrincipalAccessor : ICurrentPrincipalAccessor
    {
        private static readonly AsyncLocal<Tuple<ClaimsPrincipal?>?> Changed = new();

        public ClaimsPrincipal? Principal => Changed.Value != null ? Changed.Value.Item1 : DefaultPrincipal;

        /// <summary>
        /// Gives no principal, where ABP's accessors fall back on the thread's principal or the
        /// HTTP context's user.
        /// </summary>
        protected virtual ClaimsPrincipal? DefaultPrincipal => null;

        public IDisposable Change(ClaimsPrincipal? principal)
        {
            var parent = Changed.Value;
            Changed.Value = Tuple.Create(principal);
            return new DisposeAction(() => Changed.Value = parent);
        }
    }
}

namespace Volo.Abp.Users
{
    public interface ICurrentUser
    {
        bool IsAuthenticated { get; }
        Guid? Id { get; }
        string? UserName { get; }
        string? Email { get; }
        string[] Roles { get; }
    }

    public class CurrentUser(ICurrentPrincipalAccessor principalAccessor) : ICurrentUser, ITransientDependency
    {
        private string? Find(string type) => principalAccessor.Principal?.FindFirst(type)?.Value;

        public bool IsAuthenticated => principalAccessor.Principal?.Identity?.IsAuthenticated == true;
        public Guid? Id => Guid.TryParse(Find(AbpClaimTypes.UserId), out var id) ? id : null;
        public string? UserName => Find(AbpClaimTypes.UserName);
        public string? Email => Find(AbpClaimTypes.Email);
        public string[] Roles => principalAccessor.Principal?.FindAll(AbpClaimTypes.Role).Select(c => c.Value).Distinct().ToArray() ?? [];
    }
}

namespace Volo.Abp.MultiTenancy
{
    public interface ICurrentTenant
    {
        Guid? Id { get; }
    }

    public class CurrentTenant(ICurrentPrincipalAccessor principalAccessor) : ICurrentTenant, ITransientDependency
    {
        /// <summary>
        /// Read only from the tenant claim, while ABP's current tenant is set through Change.
        /// </summary>
        public Guid? Id => Guid.TryParse(principalAccessor.Principal?.FindFirst(AbpClaimTypes.TenantId)?.Value, out var id) ? id : null;
    }
}

namespace Volo.Abp.Authorization
{
    public class AbpAuthorizationException(string message) : AbpException(message);

    public interface IPermissionChecker
    {
        Task<bool> IsGrantedAsync(string name);
        Task<bool> IsGrantedAsync(ClaimsPrincipal? principal, string name);
    }

    /// <summary>Granted when the signed-in user, or one of its roles, holds the grant.</summary>
    public class PermissionChecker(ICurrentPrincipalAccessor principalAccessor, AbpDbContext dbContext) : IPermissionChecker, ITransientDependency
    {
        public Task<bool> IsGrantedAsync(string name) => IsGrantedAsync(principalAccessor.Principal, name);

        public Task<bool> IsGrantedAsync(ClaimsPrincipal? principal, string name)
        {
            if (principal?.Identity?.IsAuthenticated != true) return Task.FromResult(false);
            var roles = principal.FindAll(AbpClaimTypes.Role).Select(c => c.Value).ToList();
            var userId = principal.FindFirst(AbpClaimTypes.UserId)?.Value;
            // Grants carry no tenant here, so one counts in every tenant, while ABP keeps grants
            // per tenant and checks those of the current one.
            return dbContext.PermissionGrants.AnyAsync(g => g.Name == name &&
                ((g.ProviderName == "R" && roles.Contains(g.ProviderKey)) || (g.ProviderName == "U" && g.ProviderKey == userId)));
        }
    }
}

namespace Volo.Abp.PermissionManagement
{
    public class PermissionGrant : Entity<Guid>
    {
        public string Name { get; set; }
        /// <summary>"R" for a role (key: role name), "U" for a user (key: user id).</summary>
        public string ProviderName { get; set; }
        public string ProviderKey { get; set; }
    }

    public class PermissionWithGrantedProviders(string name, bool isGranted)
    {
        public string Name { get; } = name;
        public bool IsGranted { get; } = isGranted;
    }

    public interface IPermissionManager
    {
        Task<List<PermissionWithGrantedProviders>> GetAllAsync(string providerName, string providerKey);
        Task SetForRoleAsync(string roleName, string permissionName, bool isGranted);
    }

    /// <summary>
    /// ABP lists every defined permission, granted or not, but here a permission with no grant rows
    /// is left out.
    /// </summary>
    public class PermissionManager(AbpDbContext dbContext) : IPermissionManager, ITransientDependency
    {
        /// <summary>Every permission name that holds a grant, each with whether this provider holds it.</summary>
        public async Task<List<PermissionWithGrantedProviders>> GetAllAsync(string providerName, string providerKey) =>
            (await dbContext.PermissionGrants.ToListAsync()).GroupBy(g => g.Name)
                .Select(g => new PermissionWithGrantedProviders(g.Key, g.Any(x => x.ProviderName == providerName && x.ProviderKey == providerKey)))
                .ToList();

        public async Task SetForRoleAsync(string roleName, string permissionName, bool isGranted)
        {
            var grants = dbContext.PermissionGrants.Where(g => g.Name == permissionName && g.ProviderName == "R" && g.ProviderKey == roleName);
            if (!isGranted) dbContext.PermissionGrants.RemoveRange(grants);
            else if (!await grants.AnyAsync())
                dbContext.PermissionGrants.Add(new PermissionGrant { Name = permissionName, ProviderName = "R", ProviderKey = roleName });
            await dbContext.SaveChangesAsync();
        }
    }
}

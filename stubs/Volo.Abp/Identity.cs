// Stand-in for ABP's Identity module (Volo.Abp.Identity.*), written from its callers: users, roles
// and their managers over ASP.NET Core Identity with its EF Core stores, in AbpDbContext.
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.EntityFrameworkCore;

namespace Volo.Abp.Identity
{
    /// <summary>
    /// Derives from ASP.NET Core Identity's IdentityUser&lt;Guid&gt;, unlike ABP's IdentityUser,
    /// which is an aggregate root of its own kept by ABP's stores.
    /// </summary>
    public class IdentityUser : IdentityUser<Guid>, IEntity<Guid>
    {
        public string? Name { get; set; }
    }

    public class IdentityRole : IdentityRole<Guid>, IEntity<Guid> { }

    public class IdentityUserManager(IUserStore<IdentityUser> store, IOptions<IdentityOptions> optionsAccessor,
        IPasswordHasher<IdentityUser> passwordHasher, IEnumerable<IUserValidator<IdentityUser>> userValidators,
        IEnumerable<IPasswordValidator<IdentityUser>> passwordValidators, ILookupNormalizer keyNormalizer,
        IdentityErrorDescriber errors, IServiceProvider services, ILogger<UserManager<IdentityUser>> logger)
        : UserManager<IdentityUser>(store, optionsAccessor, passwordHasher, userValidators, passwordValidators, keyNormalizer, errors, services, logger);

    public class IdentityRoleManager(IRoleStore<IdentityRole> store, IEnumerable<IRoleValidator<IdentityRole>> roleValidators,
        ILookupNormalizer keyNormalizer, IdentityErrorDescriber errors, ILogger<RoleManager<IdentityRole>> logger)
        : RoleManager<IdentityRole>(store, roleValidators, keyNormalizer, errors, logger);

    public interface IIdentityRoleRepository : IRepository<IdentityRole, Guid> { }

    public class EfCoreIdentityRoleRepository(AbpDbContext dbContext) : EfCoreRepository<IdentityRole, Guid>(dbContext), IIdentityRoleRepository;

    public class IdentityRoleDto : EntityDto<Guid>
    {
        public string Name { get; set; }
    }

    public class IdentityUserDto : EntityDto<Guid>
    {
        public string UserName { get; set; }
    }

    /// <summary>
    /// Asks only for a signed-in user, where ABP's role service demands the roles permission.
    /// </summary>
    [Authorize]
    public abstract class IdentityRoleAppService(IdentityRoleManager roleManager, IIdentityRoleRepository roleRepository) : ApplicationService
    {
        protected IdentityRoleManager RoleManager { get; } = roleManager;
        protected IIdentityRoleRepository RoleRepository { get; } = roleRepository;

        public virtual async Task<ListResultDto<IdentityRoleDto>> GetAllListAsync() =>
            new((await RoleRepository.GetListAsync()).Select(r => new IdentityRoleDto { Id = r.Id, Name = r.Name! }).ToList());
    }
}

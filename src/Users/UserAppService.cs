using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Sylavex.CommonService.Users.Dtos;
using Volo.Abp;
using Volo.Abp.Identity;

namespace Sylavex.CommonService.Users;

public class UserAppService : CommonServiceAppService, IUserAppService
{
    protected IdentityUserManager UserManager { get; }

    public UserAppService(IdentityUserManager userManager) => UserManager = userManager;

    /// <summary>Creates the identity user with its password and roles; only the code calls it.</summary>
    [NonAction]
    [AllowAnonymous]
    public async Task<IdentityUserDto> CreateUser(BaseIdentityUserCreateDto input)
    {
        var user = new IdentityUser { UserName = input.UserName, Name = input.Name, Email = input.Email, PhoneNumber = input.PhoneNumber };
        CheckErrors(await UserManager.CreateAsync(user, input.Password));
        CheckErrors(await UserManager.AddToRolesAsync(user, input.RoleNames));
        return ObjectMapper.Map<IdentityUser, IdentityUserDto>(user);
    }

    private static void CheckErrors(Microsoft.AspNetCore.Identity.IdentityResult result)
    {
        if (!result.Succeeded) throw new BusinessException(string.Join(" ", result.Errors.Select(e => e.Description)));
    }
}

using System.Threading.Tasks;
using Sylavex.CommonService.Users.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Identity;

namespace Sylavex.CommonService.Users;

public interface IUserAppService : IApplicationService
{
    Task<IdentityUserDto> CreateUser(BaseIdentityUserCreateDto input);
}

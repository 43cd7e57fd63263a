/*
 * Role service exposing one parameterless operation, OldRoleHandlerAsync.
 */
using System.Threading.Tasks;
using Volo.Abp.Application.Services;

namespace Sylavex.CommonService.Roles;

public interface IRoleAppService : IApplicationService
{
    Task OldRoleHandlerAsync();
}

/*
 * Contract for managing users and realm roles with Keycloak.Net model types; every call takes an
 * optional cancellation token.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Volo.Abp.Application.Services;
using RolesKeycloak = Keycloak.Net.Models.Roles;
using UsersKeycloak = Keycloak.Net.Models.Users;

namespace Sylavex.CommonService.Keycloaks;

public interface IKeycloakAppService : IApplicationService
{
    /// <summary>
    /// search, username and email are all optional and default to null.
    /// </summary>
    Task<List<UsersKeycloak.User>> GetUsersAsync(string? search = null, string? username = null, string? email = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// Same parameters and result type as GetUsersAsync; only the name differs here.
    /// </summary>
    Task<List<UsersKeycloak.User>> GetKeycloakUsersAsync(string? search = null, string? username = null, string? email = null, CancellationToken cancellationToken = default);
    Task<bool> CreateUserAsync(UsersKeycloak.User user, CancellationToken cancellationToken = default);
    Task<bool> CreateKeycloakUserAsync(UsersKeycloak.User user, CancellationToken cancellationToken = default);
    /// <summary>
    /// Users are addressed by a string id, unlike this service's Guid keys.
    /// </summary>
    Task<bool> UpdateUserAsync(string userId, UsersKeycloak.User user, CancellationToken cancellationToken = default);
    Task<bool> DeleteUserAsync(string userId, CancellationToken cancellationToken = default);
    Task<List<RolesKeycloak.Role>> GetRolesAsync(CancellationToken cancellationToken = default);
    Task<List<RolesKeycloak.Role>> GetKeycloakRolesAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Roles are passed as whole Role objects, not as names or ids.
    /// </summary>
    Task<bool> AddRealmRolesToUserAsync(string userId, IEnumerable<RolesKeycloak.Role> roles, CancellationToken cancellationToken = default);
    Task<bool> AddKeycloakRealmRolesToUserAsync(string userId, IEnumerable<RolesKeycloak.Role> roles, CancellationToken cancellationToken = default);
    Task<bool> RemoveRealmRolesFromUserAsync(string userId, IEnumerable<RolesKeycloak.Role> roles, CancellationToken cancellationToken = default);
    /// <summary>
    /// A role is created from its name alone but is deleted and updated by id.
    /// </summary>
    Task<bool> CreateRoleAsync(string name, CancellationToken cancellationToken = default);
    Task<bool> DeleteRoleByIdAsync(string id, CancellationToken cancellationToken = default);
    Task<bool> UpdateRoleAsync(string id, RolesKeycloak.Role role, CancellationToken cancellationToken = default);
}

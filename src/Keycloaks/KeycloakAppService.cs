/*
 * Wraps a Keycloak admin client bound to one configured realm. It exposes user and realm-role
 * operations and also holds a private seeding routine for that realm. Seeding runs in a fixed
 * order: realm token settings, the admin user's profile, a roles claim mapper, per-service client
 * scopes, and then three public clients that receive those scopes as optional scopes. Each seeding
 * step reads the current state first and writes only what is missing or differs, so a repeated run
 * leaves existing scopes and clients unchanged. The public user and role methods forward to the
 * same client and realm. The Keycloak-prefixed variants are hidden from routing and allow
 * anonymous callers.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Keycloak.Net;
using Keycloak.Net.Models.Clients;
using Keycloak.Net.Models.Roles;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Http.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Sylavex.CommonService.Roles;
using Sylavex.CommonService.Users;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.EventBus.Distributed;
using Volo.Abp.Identity;
using Volo.Abp.ObjectMapping;
using RolesKeycloak = Keycloak.Net.Models.Roles;
using UsersKeycloak = Keycloak.Net.Models.Users;
using RealmsKeycloak = Keycloak.Net.Models.RealmsAdmin;
using ClientScopesKeycloak = Keycloak.Net.Models.ClientScopes;
using ProtocolMappersKeycloak = Keycloak.Net.Models.ProtocolMappers;

namespace Sylavex.CommonService.Keycloaks
{
    /// <summary>
    /// Every public method needs this policy unless it carries its own AllowAnonymous, as the
    /// Keycloak-prefixed methods do.
    /// </summary>
    [Authorize("CommonService.Keycloak")]
    public class KeycloakAppService : ApplicationService, IKeycloakAppService
    {
        private readonly IObjectMapper _objectMapper;
        private readonly IDistributedEventBus _distributedEventBus;
        protected IdentityUserManager UserManager { get; }
        /// <summary>
        /// One admin client per service instance, logged in with the configured admin credentials.
        /// Every call below passes _keycloakOptions.RealmName, so all work stays inside that single
        /// realm.
        /// </summary>
        private readonly KeycloakClient _keycloakClient;
        private readonly KeycloakClientOptions _keycloakOptions;
        private readonly ILogger<KeycloakAppService> _logger;
        private readonly IUserAppService _userAppService;
   
        public KeycloakAppService(IDistributedEventBus distributedEventBus,
                                 IOptions<KeycloakClientOptions> keycloakClientOptions,
                                  IdentityUserManager userManager,
                                  IObjectMapper objectMapper,
                                 IUserAppService userAppService,
                                 ILogger<KeycloakAppService> logger)
        {
            _distributedEventBus = distributedEventBus;
            UserManager = userManager;
            _objectMapper = objectMapper;
            _logger = logger;
            _userAppService = userAppService;
            // The options are read once here. The same instance supplies the URL and credentials
            // for the client and the realm for every later call.
            _keycloakOptions = keycloakClientOptions.Value;
            _keycloakClient = new KeycloakClient(
                _keycloakOptions.Url,
                _keycloakOptions.AdminUserName,
                _keycloakOptions.AdminPassword);
        }

        /// <summary>
        /// Order matters. The client steps attach scopes by name through
        /// AddOptionalClientScopesAsync, which throws if a scope does not exist yet, so
        /// CreateClientScopesAsync must finish before CreateClientsAsync.
        /// </summary>
        private async Task SeedAsync()
        {
            await UpdateRealmSettingsAsync().ConfigureAwait(false);
            await UpdateAdminUserAsync().ConfigureAwait(false);
            await CreateRoleMapperAsync().ConfigureAwait(false);
            await CreateClientScopesAsync().ConfigureAwait(false);
            await CreateClientsAsync().ConfigureAwait(false);
        }

        private async Task UpdateRealmSettingsAsync()
        {
            RealmsKeycloak.Realm masterRealm = await _keycloakClient.GetRealmAsync(_keycloakOptions.RealmName).ConfigureAwait(false);

            // A realm with no lifespan set counts as 0 and is therefore always rewritten. For
            // example, null or 300 both trigger the update, while 1800 leaves the realm untouched.
            int accessTokenLifespan = masterRealm.AccessTokenLifespan ?? 0;

            // Keycloak's access token lifespan is in seconds, so the target here is 30 minutes.
            if (accessTokenLifespan != 1800)
            {
                masterRealm.AccessTokenLifespan = 1800;
                // RefreshTokenMaxReuse is written only together with the lifespan change, so a
                // realm already at 1800 keeps whatever reuse value it has.
                masterRealm.RefreshTokenMaxReuse = 54000;
                await _keycloakClient.UpdateRealmAsync(_keycloakOptions.RealmName, masterRealm).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Requires a user named admin in the realm. Its profile is filled only when the email is
        /// empty, so an admin that already has an email is never modified.
        /// </summary>
        private async Task UpdateAdminUserAsync()
        {
            IEnumerable<UsersKeycloak.User> users = await _keycloakClient.GetUsersAsync(_keycloakOptions.RealmName, username: "admin").ConfigureAwait(false);
            // If the username search returns several users, only the first one is used.
            var adminUser = users.FirstOrDefault();

            // A missing admin aborts seeding with a plain Exception, and none of the later steps
            // run.
            if (adminUser == null)
            {
                throw new Exception("Keycloak admin user is not provided, check if KEYCLOAK_ADMIN environment variable is passed properly.");
            }

            if (string.IsNullOrEmpty(adminUser.Email))
            {
                adminUser.Email = "admin@abp.io";
                adminUser.FirstName = "admin";
                adminUser.EmailVerified = true;

                _logger.LogInformation("Updating admin user with email and first name...");
                await _keycloakClient.UpdateUserAsync(_keycloakOptions.RealmName, adminUser.Id, adminUser).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Adds a realm-role mapper to the existing roles client scope, so realm roles appear as a
        /// multivalued role claim in access, ID and userinfo tokens.
        /// </summary>
        private async Task CreateRoleMapperAsync()
        {
            IEnumerable<ClientScopesKeycloak.ClientScope> clientScopes = await _keycloakClient.GetClientScopesAsync(_keycloakOptions.RealmName).ConfigureAwait(false);
            ClientScopesKeycloak.ClientScope? roleScope = clientScopes.FirstOrDefault(q => q.Name == "roles");

            // If there is no scope named roles, the step is skipped silently rather than creating
            // the scope.
            if (roleScope == null) return;

            // Existence is checked by mapper name only, so a mapper called roles with different
            // settings is left as it is.
            if (!roleScope.ProtocolMappers.Any(q => q.Name == "roles"))
            {
                await _keycloakClient.CreateProtocolMapperAsync(_keycloakOptions.RealmName, roleScope.Id, new ProtocolMappersKeycloak.ProtocolMapper
                {
                    Name = "roles",
                    Protocol = "openid-connect",
                    _ProtocolMapper = "oidc-usermodel-realm-role-mapper",
                    Config = new Dictionary<string, string>
                    {
                        {"access.token.claim", "true"},
                        {"id.token.claim", "true"},
                        {"claim.name", "role"},
                        {"multivalued", "true"},
                        {"userinfo.token.claim", "true"}
                    }
                }).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Scopes are created one at a time. Each name becomes both the scope name and the audience
        /// it adds, and the same nine names are later attached to every seeded client.
        /// </summary>
        private async Task CreateClientScopesAsync()
        {
            await CreateScopeAsync("CommonService").ConfigureAwait(false);
            await CreateScopeAsync("ProjectManagement").ConfigureAwait(false);
            await CreateScopeAsync("WaterSupervision").ConfigureAwait(false);
            await CreateScopeAsync("EngineeringService").ConfigureAwait(false);
            await CreateScopeAsync("DisasterPrevention").ConfigureAwait(false);
            await CreateScopeAsync("Hydrograph").ConfigureAwait(false);
            await CreateScopeAsync("FileStorage").ConfigureAwait(false);
            await CreateScopeAsync("DemoService").ConfigureAwait(false);
            await CreateScopeAsync("SylavexService").ConfigureAwait(false);
        }

        private async Task CreateScopeAsync(string scopeName)
        {
            // The full scope list is fetched again for each name, so a scope created by an earlier
            // call is seen here.
            IEnumerable<ClientScopesKeycloak.ClientScope> clientScopes = await _keycloakClient.GetClientScopesAsync(_keycloakOptions.RealmName).ConfigureAwait(false);
            ClientScopesKeycloak.ClientScope? scope = clientScopes.FirstOrDefault(q => q.Name == scopeName);

            // An existing scope with this name is kept as it is, even if its attributes or mappers
            // differ.
            if (scope == null)
            {
                scope = new ClientScopesKeycloak.ClientScope
                {
                    Name = scopeName,
                    Description = $"{scopeName} scope",
                    Protocol = "openid-connect",
                    Attributes = new ClientScopesKeycloak.Attributes
                    {
                        ConsentScreenText = scopeName,
                        DisplayOnConsentScreen = "true",
                        IncludeInTokenScope = "true"
                    },
                    ProtocolMappers = new List<ProtocolMappersKeycloak.ProtocolMapper>()
                    {
                        new() {
                            // The audience mapper puts the scope name into the access token's
                            // audience only, because id.token.claim is false. For example, a token
                            // requested with the FileStorage scope carries FileStorage in its aud
                            // claim.
                            Name = scopeName,
                            Protocol = "openid-connect",
                            _ProtocolMapper = "oidc-audience-mapper",
                            Config = new Dictionary<string, string>
                            {
                                { "id.token.claim", "false" },
                                { "access.token.claim", "true" },
                                {"included.custom.audience", scopeName }
                            }
                        }
                    }
                };
                await _keycloakClient.CreateClientScopeAsync(_keycloakOptions.RealmName, scope).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Each client is created only when no client with its clientId exists, and its optional
        /// scopes are attached only in that same branch. Clients that already exist therefore never
        /// receive scope names added to these lists later.
        /// </summary>
        private async Task CreateClientsAsync()
        {
            await CreateSwaggerClientAsync().ConfigureAwait(false);
            await CreatePublicWebClientAsync().ConfigureAwait(false);
            await CreateWebClientAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Seeds the Swagger UI login client: a public client without a secret, whose redirect URIs
        /// are the service roots with the Swagger OAuth2 redirect path appended.
        /// </summary>
        private async Task CreateSwaggerClientAsync()
        {
            IEnumerable<Client> clients = await _keycloakClient.GetClientsAsync(_keycloakOptions.RealmName, "SylavexSwagger").ConfigureAwait(false);
            Client? swaggerClient = clients.FirstOrDefault();

            // GetClientsAsync is filtered by clientId, so a non-empty result means the client
            // already exists and nothing is changed.
            if (swaggerClient == null)
            {
                var commonServiceRootUrl = "https://localhost:8005";
                var projectManagementRootUrl = "https://localhost:8006";
                var waterSupervisionRootUrl = "https://localhost:8007";
                var engineeringServiceRootUrl = "https://localhost:8008";
                var disasterPreventionRootUrl = "https://localhost:8009";
                var hydrographRootUrl = "https://localhost:8008";
                var fileStorageRootUrl = "https://localhost:8005";
                var demoServiceRootUrl = "https://localhost:8010";
                var sylavexServiceRootUrl = "https://localhost:8002";
           

                swaggerClient = new Client
                {
                    ClientId = "SylavexSwagger",
                    Name = "Swagger Client Application",
                    Protocol = "openid-connect",
                    Enabled = true,
                    RedirectUris = new List<string>()
                    {
                        commonServiceRootUrl + "/swagger/oauth2-redirect.html",
                        projectManagementRootUrl + "/swagger/oauth2-redirect.html",
                        waterSupervisionRootUrl + "/swagger/oauth2-redirect.html",
                        engineeringServiceRootUrl + "/swagger/oauth2-redirect.html",
                        disasterPreventionRootUrl + "/swagger/oauth2-redirect.html",
                        hydrographRootUrl + "/swagger/oauth2-redirect.html",
                        fileStorageRootUrl + "/swagger/oauth2-redirect.html",
                        demoServiceRootUrl + "/swagger/oauth2-redirect.html",
                        sylavexServiceRootUrl + "/swagger/oauth2-redirect.html",
                  
                    },
                    FrontChannelLogout = true,
                    PublicClient = true
                };
                await _keycloakClient.CreateClientAsync(_keycloakOptions.RealmName, swaggerClient).ConfigureAwait(false);
                // Attaching scopes looks the client up again by clientId, because the Client
                // object built here has no Id set and the scope endpoints need the server-assigned
                // id.
                await AddOptionalClientScopesAsync("SylavexSwagger", new List<string> { "CommonService",
                                                                                     "ProjectManagement",
                                                                                     "WaterSupervision",
                                                                                     "EngineeringService",
                                                                                     "DisasterPrevention",
                                                                                     "Hydrograph",
                                                                                     "FileStorage",
                                                                                     "DemoService",
                                                                                     "SylavexService"
                                                                                    }).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Seeds the back-office client: a public client that redirects back only to the web root
        /// and accepts that same root after logout.
        /// </summary>
        private async Task CreateWebClientAsync()
        {
            IEnumerable<Client> clients = await _keycloakClient.GetClientsAsync(_keycloakOptions.RealmName, "SylavexWeb").ConfigureAwait(false);
            Client? webClient = clients.FirstOrDefault();

            if (webClient == null)
            {
                // TrimEnd('/') below strips a trailing slash, so a root written with or without
                // one yields the same redirect URI.
                var webRootUrl = "http://localhost:8011";

                webClient = new Client
                {
                    ClientId = "SylavexWeb",
                    Name = "Angular Back-Office Web Application",
                    Protocol = "openid-connect",
                    Enabled = true,
                    BaseUrl = webRootUrl,
                    RedirectUris = new List<string>() { webRootUrl.TrimEnd('/') },
                    FrontChannelLogout = true,
                    PublicClient = true
                };
                // Post-logout redirects are set through the attributes dictionary under the
                // post.logout.redirect.uris key. Assigning Attributes replaces any dictionary that
                // was there before.
                webClient.Attributes = new Dictionary<string, object>
                {
                    { "post.logout.redirect.uris", webRootUrl.TrimEnd('/') }
                };

                await _keycloakClient.CreateClientAsync(_keycloakOptions.RealmName, webClient).ConfigureAwait(false);
                await AddOptionalClientScopesAsync("SylavexWeb", new List<string> { "CommonService",
                                                                                  "ProjectManagement",
                                                                                  "WaterSupervision",
                                                                                  "EngineeringService",
                                                                                  "DisasterPrevention",
                                                                                  "Hydrograph",
                                                                                  "FileStorage",
                                                                                  "DemoService",
                                                                                  "SylavexService"
                                                                                    }).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Seeds the public site client with implicit flow enabled. Sign-in returns to /signin-oidc
        /// under the root.
        /// </summary>
        private async Task CreatePublicWebClientAsync()
        {
            IEnumerable<Client> clients = await _keycloakClient.GetClientsAsync(_keycloakOptions.RealmName, "SylavexPublicWeb").ConfigureAwait(false);
            Client? publicWebClient = clients.FirstOrDefault();

            if (publicWebClient == null)
            {
                var publicWebRootUrl = "http://localhost:8011";
                publicWebClient = new Client
                {
                    ClientId = "SylavexPublicWeb",
                    Name = "Public Web Application",
                    Protocol = "openid-connect",
                    Enabled = true,
                    BaseUrl = publicWebRootUrl,
                    RedirectUris = new List<string> { publicWebRootUrl.TrimEnd('/') + "/signin-oidc" },
                    FrontChannelLogout = true,
                    PublicClient = true,
                    ImplicitFlowEnabled = true
                };
                // Unlike the back-office client, the post-logout URI points at the sign-out
                // callback path rather than the root.
                publicWebClient.Attributes = new Dictionary<string, object>
                {
                    { "post.logout.redirect.uris", (publicWebRootUrl.TrimEnd('/') + "/signout-callback-oidc") }
                };

                await _keycloakClient.CreateClientAsync(_keycloakOptions.RealmName, publicWebClient).ConfigureAwait(false);
                await AddOptionalClientScopesAsync("SylavexPublicWeb", new List<string> { "CommonService",
                                                                                        "ProjectManagement",
                                                                                        "WaterSupervision",
                                                                                        "EngineeringService",
                                                                                        "DisasterPrevention",
                                                                                        "Hydrograph",
                                                                                        "FileStorage",
                                                                                        "DemoService",
                                                                                        "SylavexService"
                                                                                     }).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Makes each named scope optional on the client and skips scopes that are already
        /// optional. Every name is expected to exist as a realm scope.
        /// </summary>
        private async Task AddOptionalClientScopesAsync(string clientName, List<string> scopes)
        {
            IEnumerable<Client> clients = await _keycloakClient.GetClientsAsync(_keycloakOptions.RealmName, clientName).ConfigureAwait(false);
            Client? client = clients.FirstOrDefault();

            // A missing client is only logged, and the method returns, so the caller continues
            // without scopes for that client.
            if (client == null)
            {
                _logger.LogError("Couldn't find " + clientName + "! Could not seed optional scopes!");
                return;
            }

            // Both lists are read once before the loop and are not refreshed, so a name that
            // appears twice in scopes is sent twice.
            var clientOptionalScopes = (await _keycloakClient.GetOptionalClientScopesAsync(_keycloakOptions.RealmName, client.Id).ConfigureAwait(false)).ToList();
            var clientScopes = (await _keycloakClient.GetClientScopesAsync(_keycloakOptions.RealmName).ConfigureAwait(false)).ToList();

            foreach (var scope in scopes)
            {
                if (!clientOptionalScopes.Any(q => q.Name == scope))
                {
                    // First throws InvalidOperationException if the realm has no scope with this
                    // name, which ends the whole seeding run.
                    var serviceScope = clientScopes.First(q => q.Name == scope);
                    _logger.LogInformation($"Seeding {scope} scope to {clientName}.");
                    // Assigns the scope by its id as an optional scope, one the client must
                    // request, rather than a default scope.
                    await _keycloakClient.UpdateOptionalClientScopeAsync(_keycloakOptions.RealmName, client.Id, serviceScope.Id).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Forwards the three filters unchanged, including nulls, and materialises the returned
        /// sequence into a list.
        /// </summary>
        public async Task<List<UsersKeycloak.User>> GetUsersAsync(
            string? search = null,
            string? username = null,
            string? email = null,
            CancellationToken cancellationToken = default)
        {       
            var result = await _keycloakClient.GetUsersAsync(
                _keycloakOptions.RealmName,
                email: email,
                search: search,
                username: username,
                cancellationToken: cancellationToken
            ).ConfigureAwait(false);

            return result.ToList();
        }

        /// <summary>
        /// NonAction keeps this method out of HTTP routing, and AllowAnonymous lifts the class
        /// policy, so it is reachable only in-process. On failure it logs the username and rethrows
        /// the original exception.
        /// </summary>
        [NonAction]
        [AllowAnonymous]
        public async Task<List<UsersKeycloak.User>> GetKeycloakUsersAsync(string? search = null,
                                                           string? username = null,
                                                           string? email = null,
                                                           CancellationToken cancellationToken = default)
        {
            try
            {
                var result = await _keycloakClient.GetUsersAsync(_keycloakOptions.RealmName, email: email, search: search, username: username, cancellationToken: cancellationToken).ConfigureAwait(false);
                return result.ToList();
            }
            catch (Exception)
            {
                // Only the username is logged. Search and email filters are not included, and a
                // null username appears as an empty value.
                _logger.LogError("Keycloak user get with the Username:" + username + " has been failed!");
                throw;
            }
        }

        /// <summary>
        /// Returns Keycloak's boolean result as it is. The new user's id is not returned, so
        /// finding it needs a later GetUsersAsync call.
        /// </summary>
        public async Task<bool> CreateUserAsync(UsersKeycloak.User user, CancellationToken cancellationToken = default)
        {
            return await _keycloakClient.CreateUserAsync(_keycloakOptions.RealmName, user, cancellationToken: cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Performs the same creation call as CreateUserAsync, but it is not exposed over HTTP, is
        /// open to anonymous callers, and logs the user name before rethrowing.
        /// </summary>
        [NonAction]
        [AllowAnonymous]
        public async Task<bool> CreateKeycloakUserAsync(UsersKeycloak.User user, CancellationToken cancellationToken = default)
        {
            try
            {
                return await _keycloakClient.CreateUserAsync(_keycloakOptions.RealmName, user, cancellationToken: cancellationToken).ConfigureAwait(false);
            }
            catch (Exception)
            {
                _logger.LogError("Keycloak user creation with the Username:" + user.UserName + " has been failed!");
                throw;
            }
 

        }

        /// <summary>
        /// userId is Keycloak's user id, not the user name; the user model supplies the new field
        /// values.
        /// </summary>
        public async Task<bool> UpdateUserAsync(string userId, UsersKeycloak.User user, CancellationToken cancellationToken = default)
        {
            return await _keycloakClient.UpdateUserAsync(_keycloakOptions.RealmName, userId, user, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Deletes by Keycloak user id and returns the client's boolean result.
        /// </summary>
        public async Task<bool> DeleteUserAsync(string userId, CancellationToken cancellationToken = default)
        {
            return await _keycloakClient.DeleteUserAsync(_keycloakOptions.RealmName, userId, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Lists the realm roles of the configured realm, not client roles.
        /// </summary>
        public async Task<List<RolesKeycloak.Role>> GetRolesAsync(CancellationToken cancellationToken = default)
        {
            return (await _keycloakClient.GetRolesAsync(_keycloakOptions.RealmName, cancellationToken: cancellationToken).ConfigureAwait(false)).ToList();
        }

        /// <summary>
        /// Same call as GetRolesAsync, but hidden from routing and open to anonymous in-process
        /// callers.
        /// </summary>
        [NonAction]
        [AllowAnonymous]
        public async Task<List<RolesKeycloak.Role>> GetKeycloakRolesAsync(CancellationToken cancellationToken = default)
        {
            return (await _keycloakClient.GetRolesAsync(_keycloakOptions.RealmName, cancellationToken: cancellationToken).ConfigureAwait(false)).ToList();
        }

        /// <summary>
        /// Adds realm-role mappings to the user with the given Keycloak id and returns the client's
        /// boolean result without interpreting it.
        /// </summary>
        public Task<bool> AddRealmRolesToUserAsync(string userId, IEnumerable<RolesKeycloak.Role> roles, CancellationToken cancellationToken = default)
        {
            return _keycloakClient.AddRealmRoleMappingsToUserAsync(_keycloakOptions.RealmName, userId, roles, cancellationToken);
        }

        /// <summary>
        /// Anonymous, non-routed twin of AddRealmRolesToUserAsync that makes the same mapping call.
        /// </summary>
        [NonAction]
        [AllowAnonymous]
        public Task<bool> AddKeycloakRealmRolesToUserAsync(string userId, IEnumerable<RolesKeycloak.Role> roles, CancellationToken cancellationToken = default)
        {
            return _keycloakClient.AddRealmRoleMappingsToUserAsync(_keycloakOptions.RealmName, userId, roles, cancellationToken);
        }

        /// <summary>
        /// Removes only the listed realm-role mappings; the user's other roles are kept.
        /// </summary>
        public Task<bool> RemoveRealmRolesFromUserAsync(string userId, IEnumerable<RolesKeycloak.Role> roles, CancellationToken cancellationToken = default)
        {
            return _keycloakClient.DeleteRealmRoleMappingsFromUserAsync(_keycloakOptions.RealmName, userId, roles, cancellationToken);
        }
        public async Task<bool> CreateRoleAsync(string name, CancellationToken cancellationToken = default)
        {
            // Creates a realm role that has only a name. Duplicate names are left to Keycloak to
            // handle, which is why KeycloakRoleCreationHandler checks GetRolesAsync first.
            return await _keycloakClient.CreateRoleAsync(_keycloakOptions.RealmName, new() { Name = name }, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Deletes a role by its Keycloak id, not by its name.
        /// </summary>
        public async Task<bool> DeleteRoleByIdAsync(string id, CancellationToken cancellationToken = default)
        {
            return await _keycloakClient.DeleteRoleByIdAsync(_keycloakOptions.RealmName, id, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Updates the role with the given id using the supplied role model.
        /// </summary>
        public async Task<bool> UpdateRoleAsync(string id, Role role, CancellationToken cancellationToken = default)
        {
            return await _keycloakClient.UpdateRoleByIdAsync(_keycloakOptions.RealmName, id, role, cancellationToken).ConfigureAwait(false);
        }
    }
}

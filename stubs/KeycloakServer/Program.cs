// Stand-in for a Keycloak server, which cannot be had here: it keeps its realms in memory and serves
// only what the service's Keycloak client calls (users, realm roles and a user's realm role
// mappings of the admin REST API) and the master realm's sign-in (password grant, OpenID discovery
// and signing keys, RS256 tokens). It listens on loopback only.
await KeycloakServer.KeycloakStandIn.Build(args).RunAsync();

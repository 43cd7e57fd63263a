/*
 * Builds the host from its module tree, initialises the modules on the built services, then serves
 * controllers behind authentication and authorization.
 */
using Sylavex.CommonService;
using Volo.Abp;

var builder = WebApplication.CreateBuilder(args);
await builder.Services.AddApplicationAsync<CommonServiceHostModule>();
var app = builder.Build();
await app.Services.GetRequiredService<IAbpApplicationWithExternalServiceProvider>().InitializeAsync(app.Services);
app.UseAuthentication();
app.UseAuthorization();
app.MapControllers();
await app.RunAsync();

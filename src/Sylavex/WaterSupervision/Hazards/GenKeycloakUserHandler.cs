/*
 * Handles the distributed event that carries a Keycloak user-generation flag. It copies that flag
 * onto every UserAndOrg record whose user name matches, inside one unit of work.
 */
using System.Linq;
using System.Threading.Tasks;
using Sylavex.CommonService.UserAndOrgs;
using Volo.Abp.DependencyInjection;
using Volo.Abp.EventBus;
using Volo.Abp.EventBus.Distributed;
using Volo.Abp.Uow;

namespace Sylavex.WaterSupervision.Hazards;

public class GenKeycloakUserHandler :
    IDistributedEventHandler<GenKeycloakUserEto>,
    ITransientDependency
{
    private readonly IUserAndOrgRepository _repository;
    
    public GenKeycloakUserHandler(
        IUserAndOrgRepository repository)
    {
        _repository = repository;
    }
    
    [UnitOfWork]
    public async Task HandleEventAsync(GenKeycloakUserEto eventData)
    {
        // Stored names are lowercased but the event name is compared unchanged, so only a
        // lowercase event name can match.
        var items = await _repository.GetListAsync(x =>
            x.UserName.ToLower() == eventData.UserName).ConfigureAwait(false);
        // When nothing matches, there is nothing to update.
        if (items == null || !items.Any())
        {
            return;
        }

        foreach (var item in items)
        {
            item.FlagKeycloakUserGen = eventData.FlagKeycloakUserGen;
        }
        
        await _repository.UpdateManyAsync(items).ConfigureAwait(false);
    }
}

/*
 * Handles the distributed event for a newly created user-and-organization record by creating a
 * matching organization, then announcing it with an OrganizationCreateEto that carries the new id,
 * name and cascade id. Both steps share one unit of work.
 */
using Sylavex.CommonService.Organizations.Dtos;
using Sylavex.CommonService.UserAndOrgs;
using System;
using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Entities.Events.Distributed;
using Volo.Abp.EventBus.Distributed;
using Volo.Abp.ObjectMapping;
using Volo.Abp.Uow;

namespace Sylavex.CommonService.Organizations;

/// <summary>
/// Registered as transient, so the container builds a fresh handler each time it is resolved.
/// </summary>
public class OrgNewUserAndOrgHandler :IDistributedEventHandler<EntityCreatedEto<UserAndOrgEto>>,ITransientDependency
{
  private readonly IObjectMapper _objectMapper;
  private readonly IDistributedEventBus _distributedEventBus;
  private readonly IOrganizationAppService _organizationAppService;
  public OrgNewUserAndOrgHandler(IObjectMapper objectMapper,
      IDistributedEventBus distributedEventBus,
      IOrganizationAppService organizationAppService)
  {
    _objectMapper = objectMapper;
    _distributedEventBus = distributedEventBus;
    _organizationAppService = organizationAppService;
  }

  [UnitOfWork]
  public async Task HandleEventAsync(EntityCreatedEto<UserAndOrgEto> eventData)
  {
    // The short organization name becomes the name and UpperOrganizationID the parent; every
    // organization created here gets category 3 and starts enabled.
    var createUpdateOrganizationDto = new CreateUpdateOrganizationDto()
    {
      Name = eventData.Entity.OrganizationNameShort,
      Pid = eventData.Entity.UpperOrganizationID,
      CategoryId = 3,
      Enabled = true,
    };
    // Any failure is logged to the console and rethrown, so the bus sees the event as failed.
    try
    {
      var organizationDto= await _organizationAppService.CreateOrganizationAsync(createUpdateOrganizationDto).ConfigureAwait(false);

      // With both flags true, ABP sends the event through the outbox when the unit of work
      // completes, so it goes out only if the creation commits.
      await _distributedEventBus.PublishAsync(
      new OrganizationCreateEto()
      {
        OrgId=organizationDto.Id,
        OrgName=organizationDto.Name,
        CascadeId=organizationDto.CascadeId
      }
 , true, true).ConfigureAwait(false);
    }
    catch (Exception ex)
    {
      Console.WriteLine("处理失败: " + ex.Message);
      throw;
    }
  }
}

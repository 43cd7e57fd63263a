using System;
using Volo.Abp.Domain.Entities.Events.Distributed;

namespace Sylavex.CommonService.Organizations;

/// <summary>Announces an organisation created for a UserAndOrg row.</summary>
public class OrganizationCreateEto : EtoBase
{
    public Guid OrgId { get; set; }
    public string OrgName { get; set; }
    public string CascadeId { get; set; }
}

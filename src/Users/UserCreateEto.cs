using System;
using Volo.Abp.Domain.Entities.Events.Distributed;

namespace Sylavex.CommonService.Users;

/// <summary>Announces an identity user created for a UserAndOrg row.</summary>
public class UserCreateEto : EtoBase
{
    public Guid UserId { get; set; }
    public string UserName { get; set; }
}

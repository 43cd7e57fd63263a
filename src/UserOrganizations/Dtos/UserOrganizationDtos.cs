using System;
using Volo.Abp.Application.Dtos;

namespace Sylavex.CommonService.UserOrganizations.Dtos;

/// <summary>Only named by the object-mapping profile here.</summary>
public class UserOrganizationDto : EntityDto<Guid>
{
    public Guid UserId { get; set; }
    public Guid OrganizationId { get; set; }
}

/// <summary>Only named by the object-mapping profile here.</summary>
public class CreateUpdateUserOrganizationDto
{
    public Guid UserId { get; set; }
    public Guid OrganizationId { get; set; }
}

using System;
using Volo.Abp.Application.Dtos;

namespace Sylavex.CommonService.UserAndOrgs.Dtos;

/// <summary>Only named by the object-mapping profile here.</summary>
public class UserAndOrgDto : EntityDto<Guid> { }

public class CreateUpdateUserAndOrgDto
{
    public string UserName { get; set; }
    public string PasswordInit { get; set; }
    public string Email { get; set; }
    public string PhoneNumber { get; set; }
    public string RoleNames { get; set; }
    public Guid? RoleID { get; set; }
    public string OrganizationName { get; set; }
    public string OrganizationNameShort { get; set; }
    public string OrganizationType { get; set; }
    public string UpperOrganizationNameShort { get; set; }
}

/// <summary>Only named by the object-mapping profile here.</summary>
public class UserAndOrgTableDto : EntityDto<Guid> { }

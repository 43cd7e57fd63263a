using System;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories;

namespace Sylavex.CommonService.UserAndOrgs;

/// <summary>
/// A user and its organisation still to be provisioned. The Flag…Gen fields tell which halves are
/// done; UpperOrganizationID is the organisation it goes under.
/// </summary>
public class UserAndOrg : Entity<Guid>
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
    public Guid? UpperOrganizationID { get; set; }
    public Guid? OrganizationID { get; set; }
    public Guid? UserID { get; set; }
    public string CascadeId { get; set; }
    public bool FlagUserGen { get; set; }
    public bool FlagOrganizationGen { get; set; }
    public bool FlagKeycloakUserGen { get; set; }
}

public interface IUserAndOrgRepository : IRepository<UserAndOrg, Guid> { }

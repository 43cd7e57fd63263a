using System;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories;

namespace Sylavex.CommonService.Users;

/// <summary>Links an identity user to an organisation.</summary>
public class UserOrganization : Entity<Guid>
{
    public Guid UserId { get; protected set; }
    public Guid OrganizationId { get; protected set; }

    protected UserOrganization() { }

    /// <param name="id">The id, or null to have one given when it is inserted.</param>
    public UserOrganization(Guid? id, Guid userId, Guid organizationId) : base(id ?? Guid.Empty)
    {
        UserId = userId;
        OrganizationId = organizationId;
    }
}

public interface IUserOrganizationRepository : IRepository<UserOrganization, Guid> { }

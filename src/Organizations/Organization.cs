using System;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories;

namespace Sylavex.CommonService.Organizations;

public class Organization : Entity<Guid>
{
    public Guid? Pid { get; set; }
    public string Name { get; set; }
    /// <summary>The names from the root down, joined by '/'.</summary>
    public string FullName { get; set; }
    /// <summary>Like ".0.0001.0002.": one four-digit number a level.</summary>
    public string CascadeId { get; set; }
    public bool Leaf { get; set; } = true;
    public int Sort { get; set; }
    public bool Enabled { get; set; }
    public short CategoryId { get; set; }
}

public interface IOrganizationRepository : IRepository<Organization, Guid> { }

using System;
using Volo.Abp.Domain.Entities;

namespace Sylavex.CommonService.Jobs;

/// <summary>Only named by the object-mapping profile here.</summary>
public class Job : Entity<Guid> { }

/// <summary>Only named by the object-mapping profile here.</summary>
public class UserJob : Entity<Guid> { }

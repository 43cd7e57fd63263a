// Stand-in for ABP's audit log entity (Volo.Abp.AuditLogging); only mapped by the service's profile.
using Volo.Abp.Domain.Entities;

namespace Volo.Abp.AuditLogging;

public class AuditLog : Entity<Guid> { }

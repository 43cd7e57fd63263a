using System;
using Volo.Abp.Application.Dtos;

namespace Sylavex.CommonService.AuditLogs.Dtos;

// Only named by the object-mapping profile here.
public class AuditLogDto : EntityDto<Guid> { }

public class LoginLogDto : EntityDto<Guid> { }

public class ActionLogDto : EntityDto<Guid> { }

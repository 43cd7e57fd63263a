using System;
using Volo.Abp.Application.Dtos;

namespace Sylavex.CommonService.Jobs.Dtos;

// Only named by the object-mapping profile here.
public class JobDto : EntityDto<Guid> { }

public class CreateUpdateJobDto { }

public class UserJobDto : EntityDto<Guid> { }

public class CreateUpdateUserJobDto { }

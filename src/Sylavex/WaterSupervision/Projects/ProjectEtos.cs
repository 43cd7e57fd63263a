using Volo.Abp.Domain.Entities.Events.Distributed;

namespace Sylavex.WaterSupervision.Projects;

// Contract types of the WaterSupervision service.

/// <summary>A new project whose user and organisation this service provisions.</summary>
public class AddProjectUserOrgEto : EtoBase
{
    public string ProjectNumber { get; set; }
    public string ProjectNameShort { get; set; }
    public string WaterManagementInformationShort { get; set; }
    /// <summary>The owner company, "A/B" style.</summary>
    public string OwnerCompanyInformation { get; set; }
}

/// <summary>Tells WaterSupervision the CascadeId of a project's organisation.</summary>
public class SetProjectCascadedIdEto : EtoBase
{
    public string ProjectNumber { get; set; }
    public string CascadeId { get; set; }
}

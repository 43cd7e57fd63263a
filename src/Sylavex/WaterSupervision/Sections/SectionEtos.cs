using Volo.Abp.Domain.Entities.Events.Distributed;

namespace Sylavex.WaterSupervision.Sections;

// Contract types of the WaterSupervision service.

/// <summary>A new section of a project whose user and organisation this service provisions.</summary>
public class AddSectionUserOrgEto : EtoBase
{
    public string SectionNumber { get; set; }
    public string FullSectionNameShortProjectNameShort { get; set; }
    public string ProjectNumber { get; set; }
}

/// <summary>Tells WaterSupervision the CascadeId of a section's organisation.</summary>
public class SetSectionCascadedIdEto : EtoBase
{
    public string SectionNumber { get; set; }
    public string CascadeId { get; set; }
}

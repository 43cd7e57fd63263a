using Volo.Abp.Application.Dtos;

namespace Sylavex.CommonService;

/// <summary>A list request: Filter is free text, SelectTypes a JSON object of exact-match fields.</summary>
public class GetInputDto : PagedAndSortedResultRequestDto
{
    public string? Filter { get; set; }
    public string? SelectTypes { get; set; }
}

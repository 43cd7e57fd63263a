namespace Sylavex.CommonService.Localization;

/// <summary>Names the service's localization resource.</summary>
public class CommonServiceResource { }

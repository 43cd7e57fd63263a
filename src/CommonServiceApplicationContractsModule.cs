/*
 * An empty module that other modules can name as a dependency.
 */
using Volo.Abp.Modularity;

namespace Sylavex.CommonService;

public class CommonServiceApplicationContractsModule : AbpModule { }

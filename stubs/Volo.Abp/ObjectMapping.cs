// Stand-in for ABP's object mapping (Volo.Abp.ObjectMapping, Volo.Abp.AutoMapper), written from
// its callers: one IObjectMapper over AutoMapper with the profiles of the assemblies AddMaps names.
using System.Reflection;
using AutoMapper;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Volo.Abp.Modularity;
using Volo.Abp.ObjectMapping;

namespace Volo.Abp.ObjectMapping
{
    public interface IObjectMapper
    {
        TDestination Map<TSource, TDestination>(TSource source);
        TDestination Map<TSource, TDestination>(TSource source, TDestination destination);
        object Map(Type sourceType, Type destinationType, object source);
    }
}

namespace Volo.Abp.AutoMapper
{
    public class AbpAutoMapperModule : AbpModule { }

    public class AbpAutoMapperOptions
    {
        public HashSet<Assembly> Assemblies { get; } = new();

        /// <summary>
        /// The validate argument is ignored; in ABP, true makes the module's maps be checked for
        /// unmapped members.
        /// </summary>
        public void AddMaps<TModule>(bool validate = false) => Assemblies.Add(typeof(TModule).Assembly);
    }

    public class AutoMapperObjectMapper(IOptions<AbpAutoMapperOptions> options) : IObjectMapper
    {
        private readonly IMapper _mapper = new MapperConfiguration(cfg => cfg.AddMaps(options.Value.Assemblies)).CreateMapper();

        public TDestination Map<TSource, TDestination>(TSource source) => _mapper.Map<TSource, TDestination>(source);
        public TDestination Map<TSource, TDestination>(TSource source, TDestination destination) => _mapper.Map(source, destination);
        public object Map(Type sourceType, Type destinationType, object source) => _mapper.Map(source, sourceType, destinationType);
    }

    public static class AbpAutoMapperServiceCollectionExtensions
    {
        /// <summary>Registers the AutoMapper object mapper; one mapper serves every context here.</summary>
        public static IServiceCollection AddAutoMapperObjectMapper<TContext>(this IServiceCollection services) =>
            services.AddSingleton<IObjectMapper, AutoMapperObjectMapper>();
    }
}

// Stand-in for the ABP modules that CommonServiceApplicationModule depends on, written from their
// callers. Each registers the stand-in services of its part; AbpDddDomainModule holds the common ones.
using System.Reflection;
using System.Runtime.ExceptionServices;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Application.Services;
using Volo.Abp.BlobStoring;
using Volo.Abp.Caching;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.EventBus;
using Volo.Abp.EventBus.Distributed;
using Volo.Abp.Identity;
using Volo.Abp.Modularity;
using Volo.Abp.Security.Claims;
using Volo.Abp.Uow;

namespace Volo.Abp.Domain
{
    using Volo.Abp.EntityFrameworkCore;

    public class AbpDddDomainModule : AbpModule
    {
        public override void ConfigureServices(ServiceConfigurationContext context)
        {
            var services = context.Services;
            services.AddScoped<UnitOfWorkManager>();
            services.AddTransient<IAbpLazyServiceProvider, AbpLazyServiceProvider>();
            services.AddTransient(typeof(IRepository<>), typeof(EfCoreRepository<>));
            services.AddTransient(typeof(IRepository<,>), typeof(EfCoreRepository<,>));
            services.AddSingleton<LocalDistributedEventBus>();
            services.AddSingleton<IDistributedEventBus>(sp => sp.GetRequiredService<LocalDistributedEventBus>());
            services.AddSingleton<ICurrentPrincipalAccessor, CurrentPrincipalAccessor>();
            services.AddDistributedMemoryCache();
            services.AddSingleton(typeof(IDistributedCache<>), typeof(DistributedCache<>));
            services.AddTransient<IBlobContainer, FileSystemBlobContainer>();
        }

        public override void PostConfigureServices(ServiceConfigurationContext context)
        {
            var handlers = context.Services
                .Where(d => d.ImplementationType is { } t && d.ServiceType == t && typeof(IEventHandler).IsAssignableFrom(t))
                .Select(d => d.ImplementationType!).Distinct().ToList();
            Configure<AbpDistributedEventBusOptions>(options => options.Handlers.AddRange(handlers));
        }
    }
}

namespace Volo.Abp.Application
{
    using Volo.Abp.Domain;

    /// <summary>
    /// Application services get their LazyServiceProvider when created; their interfaces are
    /// served through a proxy that runs each call in the scope's unit of work.
    /// </summary>
    [DependsOn(typeof(AbpDddDomainModule))]
    public class AbpDddApplicationModule : AbpModule
    {
        /// <summary>
        /// Only calls made through a service interface get a unit of work here, while ABP also
        /// intercepts the virtual methods of services resolved by class.
        /// </summary>
        public override void PostConfigureServices(ServiceConfigurationContext context)
        {
            foreach (var descriptor in context.Services.Where(d => d.ImplementationType is { } t && typeof(ApplicationService).IsAssignableFrom(t)).ToList())
            {
                var type = descriptor.ImplementationType!;
                context.Services.Remove(descriptor);
                context.Services.Add(descriptor.ServiceType == type
                    ? ServiceDescriptor.Describe(type, sp =>
                    {
                        var service = (ApplicationService)ActivatorUtilities.CreateInstance(sp, type);
                        service.LazyServiceProvider = sp.GetRequiredService<IAbpLazyServiceProvider>();
                        return service;
                    }, descriptor.Lifetime)
                    : ServiceDescriptor.Describe(descriptor.ServiceType,
                        sp => UnitOfWorkProxy.Create(descriptor.ServiceType, sp.GetRequiredService(type), sp), descriptor.Lifetime));
            }
        }
    }

    public class UnitOfWorkProxy : DispatchProxy
    {
        private object _target;
        private UnitOfWorkManager _unitOfWorkManager;

        public static object Create(Type interfaceType, object target, IServiceProvider serviceProvider)
        {
            var proxy = (UnitOfWorkProxy)DispatchProxy.Create(interfaceType, typeof(UnitOfWorkProxy));
            proxy._target = target;
            proxy._unitOfWorkManager = serviceProvider.GetRequiredService<UnitOfWorkManager>();
            return proxy;
        }

        protected override object? Invoke(MethodInfo? method, object?[]? args)
        {
            if (_unitOfWorkManager.Current != null || !typeof(Task).IsAssignableFrom(method!.ReturnType)) return Call(method!, args);
            if (!method.ReturnType.IsGenericType)
                return _unitOfWorkManager.RunAsync(async () => { await (Task)Call(method, args)!; return true; });
            return typeof(UnitOfWorkProxy).GetMethod(nameof(RunAsync), BindingFlags.NonPublic | BindingFlags.Instance)!
                .MakeGenericMethod(method.ReturnType.GetGenericArguments()[0]).Invoke(this, [method, args]);
        }

        private Task<T> RunAsync<T>(MethodInfo method, object?[]? args) => _unitOfWorkManager.RunAsync(() => (Task<T>)Call(method, args)!);

        private object? Call(MethodInfo method, object?[]? args)
        {
            try { return method.Invoke(_target, args); }
            catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException!).Throw(); throw; }
        }
    }
}

namespace Volo.Abp.Identity
{
    using Volo.Abp.Domain;

    /// <summary>
    /// Registers nothing, where ABP's module adds the Identity application services and their
    /// object maps.
    /// </summary>
    [DependsOn(typeof(AbpDddDomainModule))]
    public class AbpIdentityApplicationModule : AbpModule { }
}

namespace Volo.Abp.Identity.EntityFrameworkCore
{
    using Volo.Abp.Domain;
    using Volo.Abp.EntityFrameworkCore;

    /// <summary>ASP.NET Core Identity over AbpDbContext, with its default password rules.</summary>
    [DependsOn(typeof(AbpDddDomainModule))]
    public class AbpIdentityEntityFrameworkCoreModule : AbpModule
    {
        /// <summary>
        /// Users and roles are kept by ASP.NET Core Identity's own EF Core stores, not by ABP's
        /// stores over its Identity repositories.
        /// </summary>
        public override void ConfigureServices(ServiceConfigurationContext context) =>
            context.Services.AddIdentityCore<IdentityUser>().AddRoles<IdentityRole>()
                .AddEntityFrameworkStores<AbpDbContext>()
                .AddUserManager<IdentityUserManager>().AddRoleManager<IdentityRoleManager>();
    }
}

namespace Volo.Abp.PermissionManagement.Identity
{
    using Volo.Abp.Domain;

    /// <summary>
    /// Adds nothing, where ABP's module adds the role and user permission management providers.
    /// </summary>
    [DependsOn(typeof(AbpDddDomainModule))]
    public class AbpPermissionManagementDomainIdentityModule : AbpModule { }
}

namespace Volo.Abp.TenantManagement
{
    public class AbpTenantManagementHttpApiModule : AbpModule { }
}

// Stand-in for ABP's ASP.NET Core MVC integration (Volo.Abp.AspNetCore.Mvc), written from what the
// service's front end expects: every application service is an HTTP API by convention, each request
// runs in a unit of work, [Authorize("…")] names a permission, and exceptions become status codes.
using System.Reflection;
using System.Security.Claims;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ApplicationModels;
using Microsoft.AspNetCore.Mvc.ActionConstraints;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;
using Volo.Abp.Application;
using Volo.Abp.Application.Services;
using Volo.Abp.Authorization;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Modularity;
using Volo.Abp.Security.Claims;
using Volo.Abp.Uow;

namespace Volo.Abp.AspNetCore.Mvc;

[DependsOn(typeof(AbpDddApplicationModule))]
public class AbpAspNetCoreMvcModule : AbpModule
{
    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        var services = context.Services;
        services.AddHttpContextAccessor();
        services.Replace(ServiceDescriptor.Singleton<ICurrentPrincipalAccessor, HttpContextCurrentPrincipalAccessor>());
        services.AddSingleton<IAuthorizationPolicyProvider, PermissionPolicyProvider>();
        services.AddTransient<IAuthorizationHandler, PermissionRequirementHandler>();
        services.Replace(ServiceDescriptor.Transient<IControllerActivator, ServiceBasedControllerActivator>());
        services.AddControllers(options =>
            {
                options.Conventions.Add(new AppServiceConvention());
                options.Filters.Add<UnitOfWorkActionFilter>();
                options.Filters.Add<AbpExceptionFilter>();
            })
            .ConfigureApplicationPartManager(manager => manager.FeatureProviders.Add(new AppServiceControllerFeatureProvider()));
    }
}

public class HttpContextCurrentPrincipalAccessor(IHttpContextAccessor httpContextAccessor) : CurrentPrincipalAccessor
{
    protected override ClaimsPrincipal? DefaultPrincipal => httpContextAccessor.HttpContext?.User;
}

public class AppServiceControllerFeatureProvider : ControllerFeatureProvider
{
    /// <summary>
    /// ABP leaves out a service marked [RemoteService(false)] and covers only assemblies set up for
    /// conventional controllers; here every public application service becomes a controller.
    /// </summary>
    protected override bool IsController(TypeInfo typeInfo) =>
        typeof(IApplicationService).IsAssignableFrom(typeInfo) && typeInfo is { IsClass: true, IsAbstract: false, IsPublic: true, ContainsGenericParameters: false };
}

/// <summary>
/// Routes each action at api/app/{service}[/{id}][/{method}]: service is the class name without
/// AppService, method the name without its verb prefix and Async, both kebab-case. The prefix gives
/// the verb (Get: GET; Create, Post, Add, Insert: POST; Update, Put: PUT; Delete, Remove: DELETE;
/// any other: POST); GetList alone is the bare route. Where one name is overloaded, the overload with
/// the most parameters keeps the route and each other adds /by-{its parameter names}.
/// </summary>
public class AppServiceConvention : IApplicationModelConvention
{
    /// <summary>
    /// ABP also maps a Patch prefix to PATCH and treats GetAll like GetList; here a Patch method
    /// falls to POST and GetAll routes at /all.
    /// </summary>
    private static readonly (string Verb, string[] Prefixes)[] Verbs =
        [("GET", ["Get"]), ("POST", ["Create", "Post", "Add", "Insert"]), ("PUT", ["Update", "Put"]), ("DELETE", ["Delete", "Remove"])];

    public void Apply(ApplicationModel application)
    {
        foreach (var controller in application.Controllers.Where(c => typeof(IApplicationService).IsAssignableFrom(c.ControllerType)))
        {
            var service = Kebab(Regex.Replace(controller.ControllerType.Name, "AppService$", ""));
            var routes = controller.Actions.Select(action => (Action: action, Route: Route(service, action))).ToList();
            foreach (var overloads in routes.GroupBy(r => r.Route))
            {
                foreach (var (action, (verb, template)) in overloads.OrderByDescending(r => r.Action.Parameters.Count).Select((r, i) => (r.Action,
                    i == 0 ? r.Route : (r.Route.Verb, r.Route.Template + "/by-" + string.Join("-and-", r.Action.Parameters.Select(p => Kebab(p.ParameterName)))))))
                {
                    var selector = new SelectorModel
                    {
                        AttributeRouteModel = new AttributeRouteModel(new RouteAttribute(template)),
                        ActionConstraints = { new HttpMethodActionConstraint([verb]) },
                        EndpointMetadata = { new HttpMethodMetadata([verb]) }
                    };
                    foreach (var attribute in action.Attributes) selector.EndpointMetadata.Add(attribute);
                    action.Selectors.Clear();
                    action.Selectors.Add(selector);
                    foreach (var parameter in action.Parameters) Bind(parameter, verb);
                }
            }
        }
    }

    private static (string Verb, string Template) Route(string service, ActionModel action)
    {
        var name = Regex.Replace(action.ActionMethod.Name, "Async$", "");
        var (verb, prefix) = Verbs.SelectMany(v => v.Prefixes.Select(p => (v.Verb, Prefix: p)))
            .FirstOrDefault(v => name.StartsWith(v.Prefix, StringComparison.OrdinalIgnoreCase) && (name.Length == v.Prefix.Length || char.IsUpper(name[v.Prefix.Length])));
        var method = verb == null ? name : name[prefix.Length..];
        if (verb == "GET" && method == "List") method = "";
        var template = "api/app/" + service + (action.Parameters.Any(p => p.ParameterName == "id") ? "/{id}" : "") + (method == "" ? "" : "/" + Kebab(method));
        return (verb ?? "POST", template);
    }

    private static void Bind(ParameterModel parameter, string verb)
    {
        var type = parameter.ParameterType;
        if (type == typeof(CancellationToken)) return;
        var source = parameter.ParameterName == "id" ? BindingSource.Path
            : typeof(IFormFile).IsAssignableFrom(type) ? BindingSource.Form
            : IsSimple(type) || IsSimple(type.IsArray ? type.GetElementType()! : type.IsGenericType && typeof(System.Collections.IEnumerable).IsAssignableFrom(type) ? type.GetGenericArguments()[0] : type)
                ? BindingSource.Query
                : verb is "POST" or "PUT" ? BindingSource.Body : BindingSource.Query;
        parameter.BindingInfo = new BindingInfo { BindingSource = source };
    }

    private static bool IsSimple(Type type)
    {
        type = Nullable.GetUnderlyingType(type) ?? type;
        return type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal) || type == typeof(Guid) || type == typeof(DateTime);
    }

    private static string Kebab(string name) => Regex.Replace(name, "(?<=[a-z0-9])([A-Z])|(?<=[A-Z])([A-Z][a-z])", "-$1$2").ToLowerInvariant();
}

/// <summary>
/// Runs each action in the request's unit of work, completed when the action succeeds; a request
/// other than GET runs it in a database transaction, rolled back when the action fails.
/// </summary>
public class UnitOfWorkActionFilter : IAsyncActionFilter
{
    public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
    {
        var manager = context.HttpContext.RequestServices.GetRequiredService<UnitOfWorkManager>();
        using var unitOfWork = manager.Begin(isTransactional: !HttpMethods.IsGet(context.HttpContext.Request.Method));
        var executed = await next();
        if (executed.Exception == null || executed.ExceptionHandled) await unitOfWork.CompleteAsync();
    }
}

/// <summary>Authorization failures: 401 when not signed in, else 403; BusinessException: 403 with its message; EntityNotFoundException: 404.</summary>
public class AbpExceptionFilter : IExceptionFilter
{
    public void OnException(ExceptionContext context)
    {
        var status = context.Exception switch
        {
            AbpAuthorizationException => context.HttpContext.User.Identity?.IsAuthenticated == true ? 403 : 401,
            BusinessException => 403,
            EntityNotFoundException => 404,
            _ => 0
        };
        // ABP's exception handling also answers the other exceptions, with 400 for validation
        // failures and 500 for unknown ones; here they pass through unhandled.
        if (status == 0) return;
        var message = context.Exception is BusinessException business ? business.Code ?? business.Message : context.Exception.Message;
        // ABP's error body carries a BusinessException's code in error.code; this stub writes it
        // in error.message instead.
        context.Result = new ObjectResult(new { error = new { message } }) { StatusCode = status };
        context.ExceptionHandled = true;
    }
}

public class PermissionRequirement(string name) : IAuthorizationRequirement
{
    public string Name { get; } = name;
}

/// <summary>A policy name that is not a registered policy names a permission.</summary>
public class PermissionPolicyProvider(IOptions<AuthorizationOptions> options) : DefaultAuthorizationPolicyProvider(options)
{
    /// <summary>
    /// ABP builds a permission policy only for a defined permission name and returns null
    /// otherwise; here any unknown name becomes one.
    /// </summary>
    public override async Task<AuthorizationPolicy?> GetPolicyAsync(string policyName) =>
        await base.GetPolicyAsync(policyName)
        ?? new AuthorizationPolicyBuilder().RequireAuthenticatedUser().AddRequirements(new PermissionRequirement(policyName)).Build();
}

public class PermissionRequirementHandler(IPermissionChecker permissionChecker) : AuthorizationHandler<PermissionRequirement>
{
    protected override async Task HandleRequirementAsync(AuthorizationHandlerContext context, PermissionRequirement requirement)
    {
        if (await permissionChecker.IsGrantedAsync(context.User, requirement.Name)) context.Succeed(requirement);
    }
}

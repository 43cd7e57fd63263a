/*
 * Maps the service's tables into one EF Core context built on ABP's AbpDbContext and gives each
 * entity a generic EF Core repository. Each repository takes the base AbpDbContext, which the data
 * module resolves to the same scoped CommonServiceDbContext, so all repositories in one scope
 * share its change tracking.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Sylavex.CommonService.DataDictionarys;
using Sylavex.CommonService.FileStorings;
using Sylavex.CommonService.Menus;
using Sylavex.CommonService.ModelProps;
using Sylavex.CommonService.Models;
using Sylavex.CommonService.Organizations;
using Sylavex.CommonService.Roles;
using Sylavex.CommonService.UserAndOrgs;
using Sylavex.CommonService.Users;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.EntityFrameworkCore;

namespace Sylavex.CommonService.EntityFrameworkCore;

public class CommonServiceDbContext(DbContextOptions<CommonServiceDbContext> options, IServiceProvider serviceProvider)
    : AbpDbContext(options, serviceProvider)
{
    public DbSet<DataDictionary> DataDictionaries { get; set; }
    public DbSet<DataDictionaryDetail> DataDictionaryDetails { get; set; }
    public DbSet<FileStoring> FileStorings { get; set; }
    public DbSet<Menu> Menus { get; set; }
    public DbSet<RoleMenu> RoleMenus { get; set; }
    public DbSet<Model> Models { get; set; }
    public DbSet<ModelProp> ModelProps { get; set; }
    public DbSet<Organization> Organizations { get; set; }
    public DbSet<UserOrganization> UserOrganizations { get; set; }
    public DbSet<UserAndOrg> UserAndOrgs { get; set; }

    protected override void OnModelCreating(ModelBuilder builder)
    {
        // Keeps the base class's model setup; the key below is added on top of it.
        base.OnModelCreating(builder);
        // RoleMenu has no single Id, so the pair RoleId and MenuId is its key, and a role can link
        // to a given menu at most once.
        builder.Entity<RoleMenu>().HasKey(x => new { x.RoleId, x.MenuId });
    }
}

public class DataDictionaryRepository(AbpDbContext dbContext) : EfCoreRepository<DataDictionary, Guid>(dbContext), IDataDictionaryRepository;
public class DataDictionaryDetailRepository(AbpDbContext dbContext) : EfCoreRepository<DataDictionaryDetail, Guid>(dbContext), IDataDictionaryDetailRepository;
public class FileStoringRepository(AbpDbContext dbContext) : EfCoreRepository<FileStoring, Guid>(dbContext), IFileStoringRepository;
public class MenuRepository(AbpDbContext dbContext) : EfCoreRepository<Menu, Guid>(dbContext), IMenuRepository;
/// <summary>
/// Uses the EfCoreRepository form without a key type because RoleMenu's key is the composite pair
/// above, not a Guid Id.
/// </summary>
public class RoleMenuRepository(AbpDbContext dbContext) : EfCoreRepository<RoleMenu>(dbContext), IRoleMenuRepository;
public class ModelRepository(AbpDbContext dbContext) : EfCoreRepository<Model, Guid>(dbContext), IModelRepository;
public class ModelPropRepository(AbpDbContext dbContext) : EfCoreRepository<ModelProp, Guid>(dbContext), IModelPropRepository;
public class OrganizationRepository(AbpDbContext dbContext) : EfCoreRepository<Organization, Guid>(dbContext), IOrganizationRepository;
public class UserOrganizationRepository(AbpDbContext dbContext) : EfCoreRepository<UserOrganization, Guid>(dbContext), IUserOrganizationRepository;
public class UserAndOrgRepository(AbpDbContext dbContext) : EfCoreRepository<UserAndOrg, Guid>(dbContext), IUserAndOrgRepository;

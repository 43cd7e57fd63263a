/*
 * Registers the AutoMapper mappings that the application layer uses between domain entities, ABP
 * Identity and audit-log types, and their DTOs. Most entity types map to a read DTO, create/update
 * DTOs map onto entities, and several read DTOs map further into table, select or cache shapes.
 * The module's AddMaps call picks this profile up and runs it without configuration validation.
 */
using AutoMapper;
using Sylavex.CommonService.AuditLogs.Dtos;
using Sylavex.CommonService.DataDictionarys;
using Sylavex.CommonService.DataDictionarys.Dtos;
using Sylavex.CommonService.FileStorings;
using Sylavex.CommonService.FileStorings.Dtos;
using Sylavex.CommonService.Jobs;
using Sylavex.CommonService.Jobs.Dtos;
using Sylavex.CommonService.Menus;
using Sylavex.CommonService.Menus.Dtos;
using Sylavex.CommonService.ModelProps;
using Sylavex.CommonService.ModelProps.Dtos;
using Sylavex.CommonService.Models;
using Sylavex.CommonService.Models.Dtos;
using Sylavex.CommonService.Organizations;
using Sylavex.CommonService.Organizations.Dtos;
using Sylavex.CommonService.RoleMenus.Dtos;
using Sylavex.CommonService.Roles.Dtos;
using Sylavex.CommonService.UserAndOrgs;
using Sylavex.CommonService.UserAndOrgs.Dtos;
using Sylavex.CommonService.UserOrganizations.Dtos;
using Sylavex.CommonService.Users;
using Sylavex.CommonService.Users.Dtos;
using Volo.Abp.AuditLogging;
using Volo.Abp.Identity;

namespace Sylavex.CommonService
{
    public class CommonServiceApplicationAutoMapperProfile : Profile
    {
        public CommonServiceApplicationAutoMapperProfile()
        {
            /* You can configure your AutoMapper mapping configuration here.
             * Alternatively, you can split your mapping configurations
             * into multiple profile classes for a better organization. */
            #region 模型
            CreateMap<Model, ModelDto>().ReverseMap();
            // Create/update input maps straight onto the entity. It also maps to the read DTO and
            // back, so input and output can be converted without going through the entity.
            CreateMap<CreateUpdateModelDto, Model>();
            CreateMap<CreateUpdateModelDto, ModelDto>().ReverseMap();
            // Table DTOs are built from the read DTO, not from the entity, so an entity must first
            // become a ModelDto before it reaches this shape.
            CreateMap<ModelDto, ModelTableDto>();
            #endregion

            #region 模型属性
            CreateMap<ModelProp, ModelPropDto>().ReverseMap();
            CreateMap<CreateUpdateModelPropDto, ModelProp>();
            CreateMap<CreateUpdateModelPropDto, ModelPropDto>().ReverseMap();
            CreateMap<ModelPropDto, ModelPropTableDto>();
            CreateMap<ModelPropDto, ModelPropTableJavaDto>();
            // Cache DTOs map directly from the entity and skip the read DTO.
            CreateMap<ModelProp, ModelPropCacheDto>();
            #endregion

            #region 用户
            CreateMap<UserAndOrg, UserAndOrgDto>();
            // ReverseMap also lets an existing entity be turned back into its create/update DTO.
            CreateMap<CreateUpdateUserAndOrgDto, UserAndOrg>().ReverseMap();
            CreateMap<CreateUpdateUserAndOrgDto, UserAndOrgDto>().ReverseMap();
            // This Eto is the shape the module's distributed entity event settings publish when a
            // UserAndOrg changes.
            CreateMap<UserAndOrg, UserAndOrgEto>();
            CreateMap<UserAndOrgDto, UserAndOrgTableDto>();
            #endregion
            
            #region 数据字典
            CreateMap<DataDictionary, DataDictionaryDto>();
            CreateMap<CreateUpdateDataDictionaryDto, DataDictionary>().ReverseMap();
            CreateMap<CreateUpdateDataDictionaryDto, DataDictionaryDto>().ReverseMap();
            
            CreateMap<DataDictionaryDetail, DataDictionaryDetailDto>();
            CreateMap<CreateUpdateDataDictionaryDetailDto, DataDictionaryDetail>().ReverseMap();
            CreateMap<CreateUpdateDataDictionaryDetailDto, DataDictionaryDetailDto>().ReverseMap();

            #endregion
            #region 菜单

            CreateMap<Menu, MenuDto>();
            CreateMap<Menu, MenuCacheDto>();
            CreateMap<CreateUpdateMenuDto, Menu>().ReverseMap();
            
            #endregion

            #region 角色菜单
            
            CreateMap<Menu, MenusListDto>();
            
            #endregion
            
            #region 角色

            // Role cache entries come straight from ABP's IdentityRole, and this profile has no
            // create/update mapping for roles.
            CreateMap<IdentityRole, RoleCacheDto>();

            #endregion
            
            #region 机构管理
            CreateMap<Organization, OrganizationDto>();
            CreateMap<CreateUpdateOrganizationDto, Organization>();
            # endregion

            #region 用户机构
            CreateMap<UserOrganization, UserOrganizationDto>();
            CreateMap<CreateUpdateUserOrganizationDto, UserOrganization>();

            #endregion
            
            // Organization table and select shapes derive from OrganizationDto, following the same
            // two-step path as models.
            CreateMap<OrganizationDto, OrganizationTableDto>();
            CreateMap<OrganizationDto, OrganizationSelectDto>();
            #region 职位管理
            CreateMap<Job, JobDto>();
            CreateMap<CreateUpdateJobDto, Job>();
            # endregion

            #region 用户职位
            CreateMap<UserJob, UserJobDto>();
            CreateMap<CreateUpdateUserJobDto, UserJob>();
            #endregion
            
            // The map is reversed so a base DTO can also be mapped onto an IdentityUser. The full
            // IdentityUserDto mapping below goes one way only.
            CreateMap<IdentityUser, BaseIdentityUserDto>()
                .ReverseMap();
            
            CreateMap<IdentityUser, IdentityUserDto>();
            #region 审计日志
            // One audit log entity feeds three read shapes, and each takes the members that match
            // by name.
            CreateMap<AuditLog, AuditLogDto>();
            CreateMap<AuditLog, LoginLogDto>();
            CreateMap<AuditLog, ActionLogDto>();
            #endregion 

            #region 用户签章
            CreateMap<FileStoring, FileStoringDto>();
            CreateMap<CreateUpdateFileStoringDto, FileStoring>();
            CreateMap<FileStoringDto, FileStoringTableDto>();
            CreateMap<FileStoringDto, FileStoringSelectDto>();

            #endregion
        }
    }
}

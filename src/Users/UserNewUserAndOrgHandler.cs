/*
 * Reacts to the entity-created distributed event that wraps a UserAndOrgEto. It builds a
 * user-creation DTO from the wrapped entity and creates the user through IUserAppService. It then
 * publishes a UserCreateEto with the new user's Id and UserName. There is no flag check, so every
 * created event leads to a CreateUser call.
 */
using System;
using System.Threading.Tasks;
using Sylavex.CommonService.UserAndOrgs;
using Sylavex.CommonService.Users.Dtos;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Entities.Events.Distributed;
using Volo.Abp.EventBus;
using Volo.Abp.EventBus.Distributed;
using Volo.Abp.Identity;
using Volo.Abp.ObjectMapping;
using Volo.Abp.Uow;

namespace Sylavex.CommonService.Users;

/// <summary>
/// 处理 机构单位（新表） 创建事件，自动生成对应用户
/// 用于 UserService 与 CommonService 解耦集成
/// </summary>
public class UserNewUserAndOrgHandler : IDistributedEventHandler<EntityCreatedEto<UserAndOrgEto>>, ITransientDependency
{
    private readonly IObjectMapper _objectMapper;
    private readonly IDistributedEventBus _distributedEventBus;
    private readonly IUserAppService _userAppService;

    public UserNewUserAndOrgHandler(IObjectMapper objectMapper, IDistributedEventBus distributedEventBus, IUserAppService userAppService) {
        _objectMapper = objectMapper;
        _distributedEventBus = distributedEventBus;
        _userAppService = userAppService;
    }

    /// <summary>
    /// The ABP UnitOfWork attribute runs the handler inside a unit of work, so an exception
    /// escaping the method keeps it from completing.
    /// </summary>
    [UnitOfWork]
    public async Task HandleEventAsync(EntityCreatedEto<UserAndOrgEto> eventData) {
        // Every field is read from eventData.Entity. Name uses the full OrganizationName, and the
        // single RoleNames string becomes a one-element array.
        var dto = new BaseIdentityUserCreateDto() {
            UserName = eventData.Entity.UserName,
            Name = eventData.Entity.OrganizationName,
            Password = eventData.Entity.PasswordInit,
            Email = eventData.Entity.Email,
            PhoneNumber = eventData.Entity.PhoneNumber,

            RoleNames = new[] { eventData.Entity.RoleNames }
        };
        try
        {
            var user = await _userAppService.CreateUser(dto).ConfigureAwait(false);


            // Publishing waits for CreateUser to return, so no UserCreateEto goes out for a user
            // whose creation threw.
            await _distributedEventBus.PublishAsync( new UserCreateEto {
                    UserId = user.Id,
                    UserName = user.UserName
                }
                ).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Any exception from creation or publishing is written to the console and rethrown,
            // so the event counts as failed.
            Console.WriteLine("处理失败: " + ex.Message);
            throw;
        }
    }
}

/*
 * Handles a distributed UserAndOrgEto event by creating an identity user and then announcing it.
 * When FlagUserGen is false, it builds a BaseIdentityUserCreateDto from the event's fields and
 * passes it to IUserAppService.CreateUser. It then publishes a UserCreateEto carrying the new
 * user's Id and UserName.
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
/// 处理 创建事件，自动生成对应用户
/// 用于 UserService 与 CommonService 解耦集成  监督系统要生成的
/// </summary>
public class OldUserHandler : IDistributedEventHandler<UserAndOrgEto>, ITransientDependency
{
    private readonly IObjectMapper _objectMapper;
    private readonly IDistributedEventBus _distributedEventBus;
    private readonly IUserAppService _userAppService;

    public OldUserHandler(IObjectMapper objectMapper, IDistributedEventBus distributedEventBus, IUserAppService userAppService) {
        _objectMapper = objectMapper;
        _distributedEventBus = distributedEventBus;
        _userAppService = userAppService;
    }

    [UnitOfWork]
    public async Task HandleEventAsync(UserAndOrgEto eventData) {
        // A true FlagUserGen skips the whole body, so the method returns without creating or
        // publishing anything.
        if (!eventData.FlagUserGen)
        {
            // Name takes the short organization name, and the single RoleNames string is wrapped
            // as a one-element array, so a value R becomes [R].
            var dto = new BaseIdentityUserCreateDto() {
                UserName = eventData.UserName,
                Name = eventData.OrganizationNameShort,
                Password = eventData.PasswordInit,
                Email = eventData.Email,
                PhoneNumber = eventData.PhoneNumber,

                RoleNames = new[] { eventData.RoleNames }
            };
            try
            {
                // If creation throws, nothing is published and the catch below rethrows.
                var user = await _userAppService.CreateUser(dto).ConfigureAwait(false);

                // Only the Id and UserName of the user returned by CreateUser reach subscribers.
                await _distributedEventBus.PublishAsync( new UserCreateEto {
                        UserId = user.Id,
                        UserName = user.UserName
                    }
                ).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Failures are printed and rethrown, so the bus sees the event as failed.
                Console.WriteLine("处理失败: " + ex.Message);
                throw;
            }
        }
    }
}

namespace Sylavex.CommonService.Users.Dtos;

/// <summary>Only named by the object-mapping profile here.</summary>
public class BaseIdentityUserDto { }

/// <summary>An identity user to create, with its password and the names of its roles.</summary>
public class BaseIdentityUserCreateDto
{
    public string UserName { get; set; }
    public string Name { get; set; }
    public string Password { get; set; }
    public string Email { get; set; }
    public string PhoneNumber { get; set; }
    public string[] RoleNames { get; set; }
}

/*
 * A role's id and name, shaped for caching.
 */
using System;

namespace Sylavex.CommonService.Roles.Dtos;

public class RoleCacheDto
{
    public Guid Id { get; set; }
    public string Name { get; set; }
}

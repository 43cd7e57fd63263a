/*
 * Restricts organisation queries to what the signed-in user may see: from the user's email to
 * their organisation links, then to those organisations' CascadeIds, and finally to a filter on
 * those values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Sylavex.CommonService.Organizations;
using Sylavex.CommonService.Users;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Identity;

namespace Sylavex.CommonService.Commons;

/// <summary>Helpers that other services share.</summary>
public class CommonAppService : CommonServiceAppService
{
    private readonly IdentityUserManager _userManager;
    private readonly IRepository<Organization, Guid> _orgRepository;
    private readonly IRepository<UserOrganization> _userOrgsRepository;

    public CommonAppService(IdentityUserManager userManager, IRepository<Organization, Guid> orgRepository, IRepository<UserOrganization> userOrgsRepository)
    {
        _userManager = userManager;
        _orgRepository = orgRepository;
        _userOrgsRepository = userOrgsRepository;
    }

    /// <summary>
    /// Narrows the query to the signed-in user's organisations, those below them and those with no
    /// CascadeId; the admin role, or flagCascadeId false, leaves it whole.
    /// </summary>
    [NonAction]
    public async Task<IQueryable<Organization>> FilterByCascadeIds(IQueryable<Organization> query, bool flagCascadeId = true)
    {
        var currentUser = await _userManager.FindByEmailAsync(CurrentUser.Email);
        if (!flagCascadeId || (await _userManager.GetRolesAsync(currentUser)).Contains("admin"))
            return query;

        // Both lists are loaded into memory before the returned query is built, so it filters
        // against fixed values.
        var orgIds = (await _userOrgsRepository.GetQueryableAsync()).Where(x => x.UserId == currentUser.Id).Select(x => x.OrganizationId).ToList();
        List<string> cascadeIds = (await _orgRepository.GetQueryableAsync()).Where(x => orgIds.Contains(x.Id)).Select(x => x.CascadeId).ToList();
        // Matching is by substring: a user linked to an organisation with CascadeId 0.1 sees 0.1
        // and 0.1.3. With no linked organisations, only rows whose CascadeId is null remain, and
        // an empty CascadeId never matches.
        return query.Where(x => cascadeIds.Any(cascadeId => !string.IsNullOrEmpty(x.CascadeId) && x.CascadeId.Contains(cascadeId)) || x.CascadeId == null);
    }
}

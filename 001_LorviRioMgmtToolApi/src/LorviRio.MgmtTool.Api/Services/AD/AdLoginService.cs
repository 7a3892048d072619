/*
 * Checks directory credentials for a name, retrying through the UPN when the plain bind fails. The
 * first attempt binds with the given name. Only if that fails and the name looks like an e-mail
 * address does it log in with the system account in a fresh scope, resolve the UPN to a
 * samAccountName, and bind again with that name.
 */
using LorviRio.MgmtTool.Shared.Configuration;
using Microsoft.Extensions.Options;
using System.DirectoryServices.Protocols;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Security.Principal;
using LorviRio.MgmtTool.Api.Extensions;
using LorviRio.MgmtTool.Api.Exceptions;
using LorviRio.MgmtTool.Dal.Models;

namespace LorviRio.MgmtTool.Api.Services.AD;

public class AdLoginService : IAdLoginService
{
    private readonly ILogger<AdLoginService> _logger;
    private readonly IAdService _adService;
    private readonly IServiceScopeFactory _serviceScopeFactory;

    public AdLoginService(ILogger<AdLoginService> logger, IAdService adService, IServiceScopeFactory serviceScopeFactory)
    {
        _logger = logger;
        _adService = adService;
        _serviceScopeFactory = serviceScopeFactory;
    }

    public bool TryLogin(string username, string password)
    {
        var ret = _adService.TryLogin(username, password);
        // Short-circuit evaluation means the UPN path runs only when the direct bind returns
        // false.
        return ret || TryLoginWithUPN(username, password);
    }

    /// <summary>
    /// Try login with UPN, this is broken in corporate environments, is a samAccountName is not defined and you configured userPrincipalName in the DOMAIN_USERNAME_ADDRESS field
    /// </summary>
    /// <param name="userName"></param>
    /// <param name="password"></param>
    /// <returns></returns>
    private bool TryLoginWithUPN(string userName, string password)
    {
        var isEmailAddress = Regex.IsMatch(userName, @"^[^@\s]+@[^@\s]+\.[^@\s]+$");
        if (!isEmailAddress)
        {
            return false;
        }

        // The system login and UPN search use a separate scoped IAdService, which is disposed when
        // the method returns. This keeps the system bind apart from the injected _adService.
        using var scope = _serviceScopeFactory.CreateScope();
        var adService = scope.ServiceProvider.GetRequiredService<IAdService>();
        var systemLogin = adService.TrySystemLogin();
        if (!systemLogin)
        {
            _logger.LogDebug("TryLoginWithUPN({username}) not possible, no systemLogin", userName);
            return false;
        }

        var adUser = adService.SearchUserByUPN(userName);
        if (adUser == null)
        {
            _logger.LogDebug("TryLoginWithUPN({username}) not possible, user by UPN not found", userName);
            return false;
        }
        
        // The final password check goes through the injected _adService with the samAccountName
        // found by the system search.
        var ret = _adService.TryLogin(adUser.SamAccountName, password);
        if (ret)
        {
            _logger.LogDebug("TryLoginWithUPN({username}) possible, user by UPN using SAM to login successful", userName);
            return true;
        }

        _logger.LogDebug("TryLoginWithUPN({username}) not possible, user by UPN using SAM to login with incorrect credentials", userName);
        return false;
    }
}

using Microsoft.IdentityModel.Tokens;
using LorviRio.MgmtTool.Api.Models;
using LorviRio.MgmtTool.Api.Services.Firmware.Models;
using LorviRio.MgmtTool.Dal.Models;

namespace LorviRio.MgmtTool.Api.Interfaces;

public interface IWebUiService
{
    /// <summary>
    /// Fetches the configured webUrl for a device from its configuration file
    /// </summary>
    /// <param name="device"></param>
    /// <param name="actionContext"></param>
    /// <returns></returns>
    Task<string> GetWebUrl(CancellationToken cancellationToken, Device device, UserActionContext actionContext);
    string GetWebFolder(WebUiToken token);

    string GenerateToken(Device device, string hostname);
    SecurityToken ValidateToken(string token);

    /// <summary>
    /// May return null. GetWebFolder needs a non-null WebUiToken.
    /// </summary>
    WebUiToken? ParseWebUiToken(SecurityToken token);
}

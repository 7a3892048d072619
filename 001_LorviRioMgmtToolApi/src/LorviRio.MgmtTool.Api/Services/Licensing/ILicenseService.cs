using LorviRio.MgmtTool.Dal.Models;
using LorviRio.MgmtTool.Shared.FPMgmt.Model;

namespace LorviRio.MgmtTool.Api.Services.Licensing;

public interface ILicenseService
{
    /// <summary>
    /// Persists the current license to the database, store the key and type only
    /// </summary>
    /// <returns></returns>
    Task<bool> PersistLicenseInfo(ServiceLicense license);

    /// <summary>
    /// Returns the license from Database
    /// </summary>
    /// <returns></returns>
    Task<ServiceLicense> GetLicenseFromDB();

    Task<bool> RemoveLicenseFromDB();

}

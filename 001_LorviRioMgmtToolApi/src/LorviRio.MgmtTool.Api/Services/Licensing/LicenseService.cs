/*
 * Stores, reads and removes the application licence through the unit of work's ApplicationLicense
 * repository. PersistLicenseInfo checks the licence with LicenseProvider.Validate before it
 * touches the table. Both write methods log any exception and return false instead of throwing, so
 * callers only ever see a bool.
 */
using LorviRio.MgmtTool.Dal;
using LorviRio.MgmtTool.Dal.Models;
using LorviRio.MgmtTool.Shared.FPMgmt.Model;

namespace LorviRio.MgmtTool.Api.Services.Licensing;

/// <summary>
/// Keeps the licence (one at most) in the table ApplicationLicenses
/// </summary>
public class LicenseService : ILicenseService
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly ILogger<LicenseService> _logger;

    public LicenseService(IUnitOfWork unitOfWork, ILogger<LicenseService> logger)
    {
        _unitOfWork = unitOfWork;
        _logger = logger;
    }

    /// <summary>
    /// Stores the licence in place of the stored one if it verifies (<see cref="LicenseProvider.Validate"/>); false otherwise
    /// </summary>
    public async Task<bool> PersistLicenseInfo(ServiceLicense license)
    {
        try
        {
            // A null result from Validate means the licence failed verification, and the table is
            // left unchanged.
            if (LicenseProvider.Validate(license, _logger) == null)
                return false;

            var repo = _unitOfWork.GetRepository<ApplicationLicense>();
            // Every stored row is deleted before the insert, so after a successful save the new
            // licence is the only row.
            await repo.DeleteBulkAsync();
            repo.Insert(new ApplicationLicense { Key = license.Key, Data = license.Data, Signature = license.Signature });
            await _unitOfWork.SaveChangesAsync();
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to persist the license {key}", license?.Key);
            return false;
        }
    }

    public async Task<ServiceLicense> GetLicenseFromDB()
    {
        // If several rows exist, the one with the highest Id wins; an empty table yields null.
        var license = (await _unitOfWork.GetRepository<ApplicationLicense>().GetAllAsync(true)).OrderByDescending(l => l.Id).FirstOrDefault();
        return license == null ? null : new ServiceLicense { Key = license.Key, Data = license.Data, Signature = license.Signature };
    }

    public async Task<bool> RemoveLicenseFromDB()
    {
        try
        {
            await _unitOfWork.GetRepository<ApplicationLicense>().DeleteBulkAsync();
            await _unitOfWork.SaveChangesAsync();
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to remove the license");
            return false;
        }
    }
}

/*
 * Adds two device types, CVB and VZ-2.UHD, as a one-time job. Each borrows its capability from a
 * type that already exists: CVB from CBP, and VZ-2.UHD from VZ8_UHD. CopySettingsGroups runs with
 * CBP as the source and CVB as the target before both new types are inserted through the same
 * device type repository.
 */
using Microsoft.Extensions.Logging;
using LorviRio.MgmtTool.Dal.Enums;
using LorviRio.MgmtTool.Dal.Models;

namespace LorviRio.MgmtTool.Dal.Jobs;

public class Add_VZ2UHD_CVB : OneTimeJob
{
    public Add_VZ2UHD_CVB(ILogger<Add_VZ2UHD_CVB> logger) : base(logger) { }

    public override Guid JobId => Guid.Parse("3c290884-eb12-4ff8-8f7b-9eacb710428c");
    public override DateTime DateOfCoding => new DateTime(2023, 5, 8, 23, 23, 23);

    protected override void DoWork(IUnitOfWork unitOfWork)
    {
        IGenericRepository<Models.DeviceType> deviceTypeRepo = unitOfWork.GetRepository<Models.DeviceType>();
        // Both lookups expect the source rows to exist. The null-forgiving operator only silences
        // the compiler, so a missing row fails at the Capability read below.
        Models.DeviceType cbpDeviceType = deviceTypeRepo.Find(d => d.Type == "CBP")!;
        Models.DeviceType vz8DeviceType = deviceTypeRepo.Find(d => d.Type == "VZ8_UHD")!;

        var cvbDeviceType = new Models.DeviceType
        {
            FWType = 39,
            FWGroup = 1,
            RallaRen = true,
            Capability = cbpDeviceType.Capability,
            RallaRenVersion = RallaRenVersion.CB,
            MacPollingLanInterfaces = 1,
            MacPollingWlanInterfaces = 1,
            Type = "CVB",
            Pattern = "CVB",
            FWTypeName = "cvb",
            DisplayName = "Cynap Videobar"
        };

        var vz2_uhdDeviceType = new Models.DeviceType
        {
            FWType = 38,
            FWGroup = 0,
            RallaRen = true,
            Capability = vz8DeviceType.Capability,
            RallaRenVersion = RallaRenVersion.VZ2,
            MacPollingLanInterfaces = 0,
            MacPollingWlanInterfaces = 0,
            Type = "VZ-2.UHD",
            Pattern = "VZ2-UHD",
            FWTypeName = "vz2-uhd",
            DisplayName = "VZ-2.UHD",
            Platform = HardwarePlatform.PF5,
        };
        // Only the CVB type is passed here; the VZ-2.UHD type takes no part in this call.
        CopySettingsGroups(cbpDeviceType, cvbDeviceType,
                           unitOfWork);
        deviceTypeRepo.Insert(cvbDeviceType);
        deviceTypeRepo.Insert(vz2_uhdDeviceType);
    }
}

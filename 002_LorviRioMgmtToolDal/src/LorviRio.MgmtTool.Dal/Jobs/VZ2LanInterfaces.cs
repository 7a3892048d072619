/*
 * Sets MacPollingLanInterfaces to 1 on the device type whose Type is "VZ-2.UHD". The value is
 * changed on the entity returned by Find, and nothing is saved here.
 */
using Microsoft.Extensions.Logging;
using LorviRio.MgmtTool.Dal.Migrations;
using LorviRio.MgmtTool.Dal.Models;

namespace LorviRio.MgmtTool.Dal.Jobs;

public class VZ2LanInterfaces : OneTimeJob
{
    public VZ2LanInterfaces(ILogger<OneTimeJob> logger) : base(logger)
    {
    }

    public override Guid JobId => Guid.Parse("2194f2f1-ad8e-4f1b-a4b0-8d9a9edf34fc");

    public override DateTime DateOfCoding => new(2024, 5, 16, 12, 56, 00);

    protected override void DoWork(IUnitOfWork unitOfWork)
    {
        var deviceTypeRepo = unitOfWork.GetRepository<DeviceType>();
        // The match is an exact comparison of the Type string.
        var vz2Device = deviceTypeRepo.Find(d => d.Type == "VZ-2.UHD");
        vz2Device.MacPollingLanInterfaces = 1;
    }
}

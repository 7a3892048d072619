/*
 * Adds a CPM device type modelled on CBP. It loads CBP tracked and builds the new type from CBP's
 * capability plus fixed firmware, polling and portal values. It calls CopySettingsGroups with
 * Login_Viewer and Output_Screensaver, then inserts the type.
 */
using Microsoft.Extensions.Logging;
using System;
using LorviRio.MgmtTool.Dal.Enums;
using LorviRio.MgmtTool.Dal.Models;

namespace LorviRio.MgmtTool.Dal.Jobs;

public class SupportCPM : OneTimeJob
{
    public override Guid JobId { get { return new Guid("75dab494-f98f-4189-bd40-e0fa16b98607"); } }
    public override DateTime DateOfCoding => new DateTime(2022, 2, 23, 21, 33, 0);
    public SupportCPM(ILogger<SupportCPM> logger) : base(logger) { }

    protected override void DoWork(IUnitOfWork unitOfWork)
    {
        IGenericRepository<DeviceType> repo = unitOfWork.GetRepository<DeviceType>();

        // CBP serves as the template, and its Capability is reused below.
        DeviceType dt = repo.Find(d => d.Type == "CBP", disableChangeTracking: false);

        DeviceType newDt = new DeviceType()
        {
            FWType = 37,
            FWGroup = 1,
            RallaRen = true,
            Capability = dt.Capability,
            RallaRenVersion = RallaRenVersion.CB,
            MacPollingLanInterfaces = 1,
            MacPollingWlanInterfaces = 1,
            PartnerPortalType = 17,
            Type = "CPM",
            Pattern = "CPM",
            FWTypeName = "cpm",
            DisplayName = "Cynap Pure Mini"
        };

        this.CopySettingsGroups(dt, newDt, unitOfWork, new System.Collections.Generic.List<DeviceSettingsGroupType>()
        {
            DeviceSettingsGroupType.Login_Viewer,
            DeviceSettingsGroupType.Output_Screensaver
        },
        null);

        // Inserted after the groups are copied, in the same unit of work.
        repo.Insert(newDt);
    }
}

/*
 * Assigns a partner portal category to five existing Cynap device types, found by Type code.
 * DoWork loads the rows whose Type is in the list into memory, then takes the first row for each
 * code and sets its PartnerPortalType. CBP and CPP both get CYNAP_PRO_BYOD.
 */
using System;
using System.Linq;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using LorviRio.MgmtTool.Shared.Enums;

namespace LorviRio.MgmtTool.Dal.Jobs
{
    /// <summary>
    /// Sets PartnerPortalType for CB1, CBC, CBP, CPP and CCP
    /// </summary>
    public class PartnerPortalType : OneTimeJob
    {
        public PartnerPortalType(
            ILogger<OneTimeJob> logger) 
            : base(logger)
        {
        }

        public override Guid JobId => Guid.Parse("a507d0fd-31c2-4c31-84c8-45a9e71e837e");
        public override DateTime DateOfCoding => new(2021, 2, 24, 22, 50, 00);


        protected override void DoWork(IUnitOfWork unitOfWork)
        {
            var devTypeRepo = unitOfWork.GetRepository<Models.DeviceType>();
            string[] desiredTypes = new[] { "CB1", "CBC", "CBP", "CPP", "CCP" };
            var desiredRecords = devTypeRepo.Where(x => desiredTypes.Contains(x.Type)).ToList();

            // First throws InvalidOperationException when a code has no row, so all five types
            // must exist. If a code appears twice, only the first row loaded is updated.
            desiredRecords.First(x => "CB1".Equals(x.Type)).PartnerPortalType = (int)PartnerPortalTypeCategory.CYNAP_PURE_BYOD;
            desiredRecords.First(x => "CBC".Equals(x.Type)).PartnerPortalType = (int)PartnerPortalTypeCategory.CYNAP_PRO_TEAM_BYOD;
            desiredRecords.First(x => "CBP".Equals(x.Type)).PartnerPortalType = (int)PartnerPortalTypeCategory.CYNAP_PRO_BYOD;
            desiredRecords.First(x => "CPP".Equals(x.Type)).PartnerPortalType = (int)PartnerPortalTypeCategory.CYNAP_PRO_BYOD;
            desiredRecords.First(x => "CCP".Equals(x.Type)).PartnerPortalType = (int)PartnerPortalTypeCategory.CYNAP_PRO_CHALLENGE_BYOD;
        }
    }
}

/*
 * Declares creation of the FWUpdateBase that handles a given DeviceType.
 */
using LorviRio.MgmtTool.Dal.Models;

namespace LorviRio.MgmtTool.Api.Services.ActionProcessing.FwUpdate;

public interface IFwUpdateFactory
{
    FWUpdateBase Create(DeviceType deviceType);
}

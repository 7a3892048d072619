/*
 * License states with fixed values, from 0 for Disabled up to 2 for Active.
 */
using LorviRio.MgmtTool.Dal.Models;

namespace LorviRio.MgmtTool.Api.Services.Licensing;

public enum LicenseStatus
{
    Disabled = 0,
    Trial = 1,
    Active = 2,
}

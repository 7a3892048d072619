/*
 * License tiers with fixed values 0 to 2: Free, Premium, Unlimited.
 */
using LorviRio.MgmtTool.Dal.Models;

namespace LorviRio.MgmtTool.Api.Services.Licensing;

public enum LicenseType
{
    Free = 0,
    Premium = 1,
    Unlimited = 2
}

/*
 * Defines a one-time job that hands its logger to OneTimeJob and supplies a fixed identifier and
 * coding timestamp.
 */
using System;
using Microsoft.Extensions.Logging;

namespace LorviRio.MgmtTool.Dal.Jobs;

public partial class SettingsFW1_48 : OneTimeJob
{
    public SettingsFW1_48(ILogger<SettingsFW1_48> logger) : base(logger)
    {
    }

    /// <summary>
    /// Parsed on every read, but always yields the same identifier.
    /// </summary>
    public override Guid JobId => Guid.Parse("32ab4eac-7294-4cf6-85d6-cb6a761e0400");
    public override DateTime DateOfCoding => new(2021, 06, 25, 05, 25, 00);
}

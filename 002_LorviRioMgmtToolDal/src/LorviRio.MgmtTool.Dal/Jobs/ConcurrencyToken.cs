/*
 * Assigns every stored device a new random concurrency token: it loads all devices through the
 * unit of work, logs the count and overwrites each token, without saving itself.
 */
using System;
using Microsoft.Extensions.Logging;
using LorviRio.MgmtTool.Dal.Models;

namespace LorviRio.MgmtTool.Dal.Jobs;

public class ConcurrencyToken : OneTimeJob
{
    public ConcurrencyToken(ILogger<OneTimeJob> logger) : base(logger)
    {
    }

    public override Guid JobId { get { return new Guid("4e9b3cb8-0b71-433a-b8af-1afbb39e96e8"); } }
    public override DateTime DateOfCoding => new DateTime(2023, 2, 23, 4, 38, 0);

    protected override void DoWork(IUnitOfWork unitOfWork)
    {
        System.Collections.Generic.ICollection<Device> devices = unitOfWork.GetRepository<Device>().GetAll();
        _logger.LogInformation($"Fetched <{devices.Count}> devices to generate concurrency token");

        foreach (Device device in devices)
        {
            // Replaces any existing token, and each device gets its own value.
            device.ConcurrencyToken = Guid.NewGuid();
        }
    }
}

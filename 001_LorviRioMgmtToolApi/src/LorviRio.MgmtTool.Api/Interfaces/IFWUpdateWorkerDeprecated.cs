/*
 * Runs one firmware update for a target device with a payload, optionally through a parent device,
 * and returns a single ProcessorResult.
 */
using System.Threading;
using System.Threading.Tasks;
using LorviRio.MgmtTool.Api.Dto;
using LorviRio.MgmtTool.Api.Services.ActionProcessing.Models;
using LorviRio.MgmtTool.Dal.Models;

namespace LorviRio.MgmtTool.Api.Interfaces
{
    public interface IFWUpdateWorkerDeprecated
    {
        Task<ProcessorResult> ExecuteFWUpdate(CancellationToken cancellationToken, FirmwareActionPayloadDto payload, Device targetDevice, Device parentDevice = null);
    }
}

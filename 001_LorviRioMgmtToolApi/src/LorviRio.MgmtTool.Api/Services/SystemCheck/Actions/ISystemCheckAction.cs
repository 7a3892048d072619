/*
 * Declares a runnable system-check action that returns its response DTO.
 */
using LorviRio.MgmtTool.Api.Dto;
using LorviRio.MgmtTool.Api.Services.SystemCheck.Checks;

namespace LorviRio.MgmtTool.Api.Services.SystemCheck.Actions;

public interface ISystemCheckAction
{
    public Task<SystemCheckActionResponseDto> Run();
}

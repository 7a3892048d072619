/*
 * Contract exposing the communication outcome of a command as a CommResults value.
 */
namespace LorviRio.MgmtTool.Shared.RallaRen;

public interface ICommandResult
{
    CommResults CommResult { get; }
}

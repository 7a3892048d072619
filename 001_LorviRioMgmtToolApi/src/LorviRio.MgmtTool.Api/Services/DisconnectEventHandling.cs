/*
 * Lists the responses to a disconnect: ignore it, exit, or exit with error.
 */
namespace LorviRio.MgmtTool.Api.Services;

public enum DisconnectEventHandling
{
    Ignore,
    Exit,
    ExitWithError,
}

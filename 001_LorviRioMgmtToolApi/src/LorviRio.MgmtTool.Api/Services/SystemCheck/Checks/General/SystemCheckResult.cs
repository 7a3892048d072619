/*
 * Carries one check outcome: Ok sets Success to true with an optional message, and Failed sets it
 * to false with the given message.
 */
namespace LorviRio.MgmtTool.Api.Services.SystemCheck.Checks.General;

public class SystemCheckResult
{
    public bool Success { get; set; }

    public string Message { get; set; }

    public static SystemCheckResult Ok(string message = null) => new() { Success = true, Message = message };

    public static SystemCheckResult Failed(string message) => new() { Success = false, Message = message };
}

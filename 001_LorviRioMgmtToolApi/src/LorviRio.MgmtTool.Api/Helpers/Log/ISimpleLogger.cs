/*
 * A logging contract with one string-only method for each severity, from trace up to fatal.
 */
namespace LorviRio.MgmtTool.Api.Helpers.Log;

public interface ISimpleLogger {
    void LogTrace(string message);
    void LogDebug(string message);
    void LogInformation(string message);
    void LogWarning(string message);
    void LogError(string message);
    void LogFatal(string message);
}

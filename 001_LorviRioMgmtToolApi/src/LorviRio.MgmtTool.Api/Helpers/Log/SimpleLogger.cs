/*
 * Adapts an ILogger to the string-only logging interface, passing each message unchanged at the
 * matching level.
 */
using Microsoft.Extensions.Logging;

namespace LorviRio.MgmtTool.Api.Helpers.Log;

/// <summary>
/// <see cref="ISimpleLogger"/> writing to an <see cref="ILogger"/>
/// </summary>
public class SimpleLogger : ISimpleLogger
{
    private readonly ILogger _logger;

    public SimpleLogger(ILogger logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// The text is passed as a message template, so any braces in it are read as placeholders.
    /// </summary>
    public void LogTrace(string message) => _logger.Log(LogLevel.Trace, message);
    public void LogDebug(string message) => _logger.Log(LogLevel.Debug, message);
    public void LogInformation(string message) => _logger.Log(LogLevel.Information, message);
    public void LogWarning(string message) => _logger.Log(LogLevel.Warning, message);
    public void LogError(string message) => _logger.Log(LogLevel.Error, message);
    /// <summary>
    /// Fatal maps to Critical, the highest Microsoft logging level.
    /// </summary>
    public void LogFatal(string message) => _logger.Log(LogLevel.Critical, message);
}

using Microsoft.Extensions.Logging;
using Serilog.Events;

namespace LorviRio.MgmtTool.Api.Helpers.Log;

/// <summary>
/// Logger for the start-up, before the configured logging exists: writes to the bootstrap logger and keeps
/// the messages until <see cref="FlushTo"/> hands them to the configured logger
/// </summary>
public class StartupLogger : ISimpleLogger
{
    private readonly Serilog.ILogger _logger;
    private readonly List<(LogLevel Level, string Message)> _messages = new();
    private ILogger _target;

    public StartupLogger(Serilog.ILogger logger)
    {
        _logger = logger;
    }

    public void LogTrace(string message) => Log(LogLevel.Trace, LogEventLevel.Verbose, message);
    public void LogDebug(string message) => Log(LogLevel.Debug, LogEventLevel.Debug, message);
    public void LogInformation(string message) => Log(LogLevel.Information, LogEventLevel.Information, message);
    public void LogWarning(string message) => Log(LogLevel.Warning, LogEventLevel.Warning, message);
    public void LogError(string message) => Log(LogLevel.Error, LogEventLevel.Error, message);
    public void LogFatal(string message) => Log(LogLevel.Critical, LogEventLevel.Fatal, message);

    /// <summary>
    /// Writes the kept messages to the given logger, which receives all further messages
    /// </summary>
    public void FlushTo(ILogger logger)
    {
        lock (_messages)
        {
            foreach (var (level, message) in _messages)
                logger.Log(level, message);
            _messages.Clear();
            _target = logger;
        }
    }

    private void Log(LogLevel level, LogEventLevel serilogLevel, string message)
    {
        lock (_messages)
        {
            if (_target != null)
            {
                _target.Log(level, message);
                return;
            }

            _messages.Add((level, message));
        }

        _logger.Write(serilogLevel, "{Message:l}", message);
    }
}

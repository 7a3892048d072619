/*
 * Base class for services that gives each one a logger and traces the concrete class name on
 * construction.
 */
using Microsoft.Extensions.Logging;

namespace LorviRio.MgmtTool.Api.Services;

public abstract class MtBaseService
{
    protected readonly ILogger _logger;

    protected MtBaseService(ILogger logger)
    {
        _logger = logger;
        _logger.LogTrace("Service <" + GetType().Name + "> is used");
    }
}

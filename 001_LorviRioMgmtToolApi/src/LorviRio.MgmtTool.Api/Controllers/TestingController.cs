/*
 * Exposes an authorized POST endpoint, hidden from API explorer listings, that rebuilds the shared
 * cache and logs both the attempt and any failure.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using LorviRio.MgmtTool.Api.Services;
using LorviRio.MgmtTool.Shared.Models;

namespace LorviRio.MgmtTool.Api.Controllers;

[Authorize]
[Route("api/[controller]")]
[ApiController]
[ApiExplorerSettings(IgnoreApi = true)]
public class TestingController : ControllerBase
{
    private readonly ILogger<TestingController> _logger;
    private readonly ISharedCache _sharedCache;

    public TestingController(ILogger<TestingController> logger, ISharedCache sharedCache)
    {
        this._logger = logger;
        this._sharedCache = sharedCache;
    }


    /// <summary>
    /// Refreshes the cache (removes all keys and loads new keys)
    /// </summary>
    /// <returns></returns>
    [HttpPost("cache/refresh")]
    public IActionResult CacheRefresh()
    {
        try
        {
            _logger.LogInformation("Do cache refresh ...");
            // InitCache runs synchronously inside the request, so the 200 response goes out only
            // after it returns.
            this._sharedCache.InitCache();
            return Ok();
        }
        catch (Exception e)
        {
            // The exception is logged and then rethrown, so the caller gets the framework's error
            // response instead of a 200.
            _logger.LogError(e, "Unexpected error in cache refresh");
            throw;
        }
    }
}

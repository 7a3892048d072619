/*
 * Exposes two authorized system-check endpoints, one to start the data provider's run and one to
 * execute a named action. The execute path resolves an ISystemCheckAction by key from a fresh DI
 * scope, awaits it and returns its result as the body. Both endpoints log failures and answer 400
 * with UnexpectedError.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using LorviRio.MgmtTool.Api.Dto;
using LorviRio.MgmtTool.Api.Enums;
using LorviRio.MgmtTool.Api.Services.SystemCheck;
using LorviRio.MgmtTool.Api.Services.SystemCheck.Actions;

namespace LorviRio.MgmtTool.Api.Controllers;

[ApiController]
[Authorize]
[Route("api/[controller]")]
[ApiExplorerSettings(IgnoreApi = true)]
public class SystemCheckController : ControllerBase
{
    private readonly ILogger<SystemCheckController> _logger;
    private readonly ISystemCheckDataProvider _systemCheckDataProvider;
    private readonly IServiceScopeFactory _serviceScopeFactory;
    
    public SystemCheckController(ILogger<SystemCheckController> logger, ISystemCheckDataProvider systemCheckDataProvider,
        IServiceScopeFactory serviceScopeFactory)
    {
        _logger = logger;
        _systemCheckDataProvider = systemCheckDataProvider;
        _serviceScopeFactory = serviceScopeFactory;
    }
    
    /// <summary>
    /// Returns 200 as soon as the provider's Run call returns, and an exception from it gives 400.
    /// </summary>
    [HttpPost("trigger")]
    public IActionResult Trigger()
    {
        try
        {
            _systemCheckDataProvider.Run();
            _logger.LogInformation("System-check triggered.");
            return Ok();
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Unexpected error in triggering system-check");
            return BadRequest(new ApiResponse(ApiResponseCode.UnexpectedError));
        }
    }
    
    [HttpPost("execute")]
    public async Task<IActionResult> ExecuteAction([FromBody]SystemCheckActionRequestDto request)
    {
        try
        {
            using var scope = _serviceScopeFactory.CreateScope(); // creates a scope to resolve keyed services
            // request.Action is the DI key. When nothing is registered under it,
            // GetRequiredKeyedService throws and the catch block answers 400 UnexpectedError.
            var action = scope.ServiceProvider.GetRequiredKeyedService<ISystemCheckAction>(request.Action);
            if (action == null)
            {
                _logger.LogError("No SystemCheck action-processor found for action {Action}", request.Action);
                return BadRequest(new ApiResponse(ApiResponseCode.UnexpectedError));
            }

            // The action is awaited inside the using scope, so services resolved from that scope
            // stay alive until Run completes.
            var result = await action.Run();
            _logger.LogInformation("SystemCheck action {Action} ran successfully", request.Action);
            
            return Ok(result);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Unexpected error in triggering system-check");
            return BadRequest(new ApiResponse(ApiResponseCode.UnexpectedError));
        }
    }
}

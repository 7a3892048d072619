/*
 * Wraps the rest of the request pipeline and turns an escaping exception into a JSON ApiResponse
 * with a matching status code, but only while nothing has been written to the response yet.
 */
using LorviRio.MgmtTool.Api.Dto;
using LorviRio.MgmtTool.Api.Enums;
using LorviRio.MgmtTool.Api.Exceptions;

namespace LorviRio.MgmtTool.Api.Services.DeviceHub.WebServer;

/// <summary>
/// Turns exceptions of the request handling into an <see cref="ApiResponse"/>: <see cref="WvApiException"/> with its
/// status and code, any other with 500 / <see cref="ApiResponseCode.UnexpectedError"/>
/// </summary>
public class ErrorHandlingMiddleware
{
    private readonly RequestDelegate _next;
    private readonly ILogger<ErrorHandlingMiddleware> _logger;

    public ErrorHandlingMiddleware(RequestDelegate next, ILogger<ErrorHandlingMiddleware> logger)
    {
        _next = next;
        _logger = logger;
    }

    public async Task InvokeAsync(HttpContext context)
    {
        try
        {
            // Exceptions from any later middleware or endpoint surface here. Once the response has
            // started, status and headers can no longer change, so both filters let such
            // exceptions propagate.
            await _next(context);
        }
        catch (WvApiException ex) when (!context.Response.HasStarted)
        {
            _logger.LogWarning("{method} {path} failed with {code}", context.Request.Method, context.Request.Path, ex.ResponseCode);
            context.Response.StatusCode = (int)ex.StatusCode;
            await context.Response.WriteAsJsonAsync(new ApiResponse(ex.ResponseCode));
        }
        catch (Exception ex) when (!context.Response.HasStarted && !context.RequestAborted.IsCancellationRequested)
        {
            // Only for exceptions other than WvApiException while the client is still connected;
            // an aborted request's exception is left to propagate instead of being logged as an
            // error.
            _logger.LogError(ex, "{method} {path} failed", context.Request.Method, context.Request.Path);
            context.Response.StatusCode = StatusCodes.Status500InternalServerError;
            await context.Response.WriteAsJsonAsync(new ApiResponse(ApiResponseCode.UnexpectedError));
        }
    }
}

/*
 * Carries the outcome of an action processor: the device id, a success flag, a response code and a
 * message. Static factories build it, and every Failed overload funnels into the one that takes a
 * message and a code.
 */
using System;
using LorviRio.MgmtTool.Api.Enums;

namespace LorviRio.MgmtTool.Api.Services.ActionProcessing.Models;

public class ProcessorResult
{
    public const string ERROR_MESSAGE_UNKNOWN_EXCEPTION = "Internal server error";

    public static ProcessorResult Succeded()
    {
        return new ProcessorResult(string.Empty, success: true);
    }

    public static ProcessorResult Succeded(string deviceId)
    {
        return new ProcessorResult(deviceId, success: true);
    }

    public static ProcessorResult Failed()
    {
        return Failed(string.Empty, ERROR_MESSAGE_UNKNOWN_EXCEPTION);
    }

    public static ProcessorResult Failed(string deviceId)
    {
        return Failed(deviceId, ERROR_MESSAGE_UNKNOWN_EXCEPTION);
    }

    public static ProcessorResult Failed(string deviceId, Exception ex, ApiResponseCode responseCode = ApiResponseCode.None)
    {
        // A null exception falls back to the generic error message.
        return Failed(deviceId, ex?.Message ?? ERROR_MESSAGE_UNKNOWN_EXCEPTION, responseCode);
    }

    public static ProcessorResult Failed(string deviceId, string errorMessage, ApiResponseCode responseCode = ApiResponseCode.None)
    {
        return new ProcessorResult(deviceId, success: false)
        {
            ResponseMessage = errorMessage,
            ResponseCode = responseCode,
        };
    }

    /// <summary>
    /// A call with only an id and a flag binds to this constructor rather than the one with an
    /// optional code, so ResponseCode keeps its default.
    /// </summary>
    public ProcessorResult(string deviceId, bool success)
    {
        DeviceId = deviceId;
        Success = success;
    }

    public ProcessorResult(string deviceId, bool success, ApiResponseCode responseCode = ApiResponseCode.None)
    {
        DeviceId = deviceId;
        Success = success;
        ResponseCode = responseCode;
    }

    public string DeviceId { get; set; }

    /// <summary>
    /// Indicates whether the processor was successful or not. If not successful, the <see cref="ResponseMessage"/> property contains an error message.
    /// </summary>
    public bool Success { get; private set; }

    public ApiResponseCode ResponseCode { get; set; }

    public string ResponseMessage { get; set; }

    /// <summary>
    /// Results built without a device id, such as the parameterless Succeded and Failed, hold an
    /// empty id and so report no event log.
    /// </summary>
    public bool WriteEventLog => !string.IsNullOrEmpty(DeviceId);
}

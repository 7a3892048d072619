using System.IO;
using LorviRio.MgmtTool.Api.Dto;
using LorviRio.MgmtTool.Api.Enums;
using LorviRio.MgmtTool.Api.Extensions;
using LorviRio.MgmtTool.Shared.Configuration;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;
using System;
using System.Linq;

namespace LorviRio.MgmtTool.Api.Controllers;

/// <summary>
/// Base for the API controllers. It holds the logger and the request helpers they share.
/// </summary>
public abstract class MtBaseController : ControllerBase
{
    protected readonly ILogger _logger;


    protected MtBaseController(ILogger logger)
    {
        _logger = logger;
    }

    protected ActionResult InternalServerProblem()
    {
        // Sends the request path as the problem instance and keeps all detail out of the response.
        return Problem("Internal server error. Please contact technical support", Request.Path, StatusCodes.Status500InternalServerError, "Internal server error");
    }

    protected ApiResponse CreateApiResponse(ApiResponseCode ourErrorCode, params string[] parameters)
    {
        var result = new ApiResponse(ourErrorCode);
        // Params stays unset when no parameters are passed.
        if (parameters.Any())
            result.Params = parameters.ToList();
        return result;
    }

    protected string GetRequestIP(bool tryUseXForwardHeader = true)
    {
        string ip = null;

        // X-Forwarded-For (csv list):  Using the First entry in the list seems to work
        // for 99% of cases however it has been suggested that a better (although tedious)
        // approach might be to read each IP from right to left and use the first public IP.
        // http://stackoverflow.com/a/43554000/538763
        if (tryUseXForwardHeader)
        { 
            // The sources are tried in this order: the first X-Forwarded-For entry, then the
            // connection address, then a REMOTE_ADDR header.
            ip = GetHeaderValueAs<string>("X-Forwarded-For").SplitCsv().FirstOrDefault();
        }
        // RemoteIpAddress is always null in DNX RC1 Update1 (bug).
        if (ip.IsNullOrWhitespace() && HttpContext?.Connection?.RemoteIpAddress != null)
            ip = HttpContext.Connection.RemoteIpAddress.MapToIPv4().ToString();

        if (ip.IsNullOrWhitespace())
            ip = GetHeaderValueAs<string>("REMOTE_ADDR");

        if ("::1".Equals(ip) || "0.0.0.1".Equals(ip))
        {
            ip = "127.0.0.1";
        }

        // Callers get an exception instead of an empty IP.
        if (ip.IsNullOrWhitespace())
            throw new Exception("Unable to determine caller's IP.");

        return ip;
    }

    public T GetHeaderValueAs<T>(string headerName)
    {

        StringValues values;

        // A header that is missing, or whose value is only whitespace, yields default(T).
        if (HttpContext?.Request?.Headers?.TryGetValue(headerName, out values) == true)
        {
            string rawValues = values.ToString();   // writes out as Csv when there are multiple.

            if (!rawValues.IsNullOrWhitespace())
                return (T)Convert.ChangeType(values.ToString(), typeof(T));
        }
        return default;
    }

    protected bool HasEnoughDiskSpace(long fileSize, string tmpRootPath, string targetRootPath)
    {
        var driveInfos = System.IO.DriveInfo.GetDrives().Where(d => d.RootDirectory.Name == tmpRootPath || d.RootDirectory.Name == targetRootPath);

        // Drives are matched only when a path equals a drive root name exactly. With two matching
        // drives, each must hold the file once. Otherwise one drive holds both copies: a 100 MB
        // file needs 200 MB.
        long reqSize = driveInfos.Count() > 1 ? fileSize : fileSize * 2;

        if(string.IsNullOrEmpty(tmpRootPath))
        {
            // no temp-folder, we copy directly to target-folder
            reqSize = fileSize;
        }

        // Free space equal to the required size still fails. When no drive matches, nothing is
        // checked and the result is true.
        if (driveInfos != null && driveInfos.Any(d => d.AvailableFreeSpace <= reqSize))
            return false;

        return true;
        
    }
}

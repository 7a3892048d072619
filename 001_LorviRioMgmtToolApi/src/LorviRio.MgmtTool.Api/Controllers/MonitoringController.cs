/*
 * Exposes diagnostic endpoints for signed-in users: forcing a garbage collection, writing a
 * message sent by a client into the server log tagged with the caller, and downloading server
 * logs. Every action uses the logger inherited from the base controller. The download reads from
 * the logs folder under the application data path and returns either today's file or a zip of
 * every dated log file.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using LorviRio.MgmtTool.Api.Dto;
using LorviRio.MgmtTool.Api.Extensions;
using LorviRio.MgmtTool.Shared.Helpers;

namespace LorviRio.MgmtTool.Api.Controllers;

[Route("api/[controller]")]
[Authorize()]
[ApiExplorerSettings(IgnoreApi = true)]
public class MonitoringController : MtBaseController
{
    public MonitoringController(ILogger<MonitoringController> logger) : base(logger)
    {
    }

    [HttpGet("gc")]
    [Authorize]
    public void Collect()
    {
        _logger.LogDebug("Collecting garbage ...");
        // Forces a collection covering every generation up to the requested one; the action
        // returns no body, so the client gets an empty success response.
        GC.Collect(3);
        _logger.LogInformation("Collecting garbage finished");
    }

    [HttpPost("log")]
    [ProducesResponseType(StatusCodes.Status200OK)]
    public IActionResult LogClientMessage([FromBody] LogEntryDto logData )
    {
        // A null body and a blank or whitespace-only message are both rejected before any user or
        // connection data is read.
        if (string.IsNullOrWhiteSpace(logData?.Message))
        {
            return BadRequest("No message to log provided");
        }
        string user = HttpContext.User.Identity.Name;
        string remoteIp = HttpContext.Connection.RemoteIpAddress?.ToString() ?? "---";
        
        // Each entry is prefixed with caller name and address, e.g. user admin sending "disk full"
        // with no known remote address is logged as admin|---|disk full.
        string message = $"{user}|{remoteIp}|{logData.Message}";
        switch ( logData.LogLevel)
        {
            case LogLevel.Trace:
                _logger.LogTrace(message);
                break;
            case LogLevel.Debug:
                _logger.LogDebug(message);
                break;
            case LogLevel.Information:
                _logger.LogInformation(message);
                break;
            case LogLevel.Warning:
                _logger.LogWarning(message);
                break;
            case LogLevel.Error:
                _logger.LogError(message);
                break;
            case LogLevel.Critical:
                _logger.LogCritical(message);
                break;
            // None and any value outside the enum are logged as Critical, so a client message is
            // never dropped because of its level.
            case LogLevel.None:
            default:
                _logger.LogCritical(message);
                break;
        }
        return Ok();
    }

    [HttpGet("download")]
    public async Task<IActionResult> DownloadServerLogs([FromQuery] bool all)
    {
        string contentType = null, downloadFileName = null;
        byte[] downloadBytes = null;
        string logFilePath = Path.Combine(EnvironmentHelper.DataPath, "logs");
        try
        {
            if (all)
            {
                // Only daily server files count, i.e. "server" followed by exactly eight digits
                // and ".log"; other .log files in the folder are left out of the archive.
                Regex reg = new Regex(@"^server[0-9]{4}[0-9]{2}[0-9]{2}\.log$");
                List<string> filePaths = Directory.GetFiles(logFilePath, "*.log")
                    .Select(path => Path.GetFileName(path))
                    .Where(fileName => reg.IsMatch(fileName))
                    .Select(fileName => Path.Combine(logFilePath, fileName))
                    .ToList();

                if (filePaths.Any())
                {
                    contentType = "application/zip";
                    downloadFileName = $"logfiles_{DateTime.Now:yyyy-MM-dd-HH-mm-ss}.zip";
                    // The archive is built fully in memory and copied to a byte array before the
                    // stream is disposed, so the whole zip is held in memory at once.
                    using (MemoryStream archiveStream = new MemoryStream())
                    {
                        await FileHelper.CreateZipArchive(filePaths, archiveStream);
                        downloadBytes = archiveStream.ToArray();
                    }
                }
            }
            else
            {
                contentType = "text/plain";
                downloadFileName = $"logfile-{DateTime.Now:yyyy-MM-dd-HH-mm-ss}.log";
                string logfilename = Path.Combine(logFilePath, $"server{DateTime.Today:yyyyMMdd}.log");
                if (System.IO.File.Exists(logfilename))
                {
                    // ReadWrite sharing lets the file be read while the logger still has it open
                    // for writing.
                    using (FileStream fs = new FileStream(logfilename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        int length = ((int)fs.Length);  // get file length
                        downloadBytes = new byte[length];        // create buffer
                        await fs.ReadAsync(downloadBytes, 0, length);        // read file into bytes[]
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // A failure is only logged; the method then falls through to the fallback below, so
            // the client still receives a file rather than an error status.
            _logger.LogError(ex, "Unexpected Error downloading log-file(s) from <" + logFilePath + ">");
        }

        // return empty error file if we could not retrieve or cannot find any log-data
        if (downloadBytes == null || downloadBytes.Length == 0)
        {
            // Content type and name are reset here because the archive branch leaves them null
            // when no daily file matched.
            contentType = "text/plain";
            downloadFileName = "error.log";
            downloadBytes = new UTF8Encoding().GetBytes("No log-data available");
            _logger.LogWarning("No log-data found to download in <" + logFilePath + ">, returning error.log instead");
        }
        else
        {
            _logger.LogInformation($"Downloading {(all ? "all" : "current")} log-data ({downloadBytes.Length} bytes) from <{logFilePath}>...");
        }
        return File(downloadBytes, contentType, downloadFileName);
    }
}

/*
 * Decides where a user opens a device's web UI and issues the signed tokens under which hosted
 * copies are served. GetWebUrl returns the device's own https address unless it is a CB device
 * connected to the hub. Otherwise it makes sure the UI files of the device's build are extracted
 * (DownloadWebUi, one download at a time) and returns a relative URL carrying a token from
 * GenerateToken. ValidateToken and ParseWebUiToken turn such a token back into its claims, and
 * GetWebFolder maps the build number to the folder to serve. Folders depend on the build number
 * alone, so devices with the same build share one copy.
 */
using System.IdentityModel.Tokens.Jwt;
using System.IO.Compression;
using System.Security.Claims;
using System.Text;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;
using LorviRio.MgmtTool.Api.Interfaces;
using LorviRio.MgmtTool.Api.Models;
using LorviRio.MgmtTool.Api.Services.Firmware.Models;
using LorviRio.MgmtTool.Api.Services.RallaRenCommunicator.RallaRen;
using LorviRio.MgmtTool.Dal.Models;
using LorviRio.MgmtTool.Shared.Configuration;
using LorviRio.MgmtTool.Shared.Const;
using LorviRio.MgmtTool.Shared.Helpers;
using LorviRio.MgmtTool.Shared.RallaRen;

namespace LorviRio.MgmtTool.Api.Services.Firmware
{
    /// <summary>
    /// Web UI of a device. A device reachable directly is opened at its own address. The web UI of a CB device that is
    /// connected through the management hub is downloaded from the device (a zip archive, kept per build number in
    /// {DataPath}/hosted-web-ui/) and served by this server at "/hosted-web-ui/{token}/index.html"; the token tells which device and files.
    /// </summary>
    public class WebUiService : IWebUiService
    {
        /// <summary>
        /// Claim names shared by GenerateToken and ParseWebUiToken; renaming one makes tokens
        /// already issued parse with null for that field.
        /// </summary>
        private const string CLAIM_DEVICE_ID = "deviceId";
        private const string CLAIM_BUILD_NUMBER = "buildNumber";
        private const string CLAIM_HOSTNAME = "hostname";
        /// <summary>
        /// Tokens expire 8 hours after issue, after which ValidateToken rejects them, allowing the
        /// library's default clock skew.
        /// </summary>
        private static readonly TimeSpan TokenLifetime = TimeSpan.FromHours(8);

        private readonly Commands _cmds;
        private readonly IDeviceService _deviceService;
        private readonly IOptionsMonitor<JwtIssuerOptions> _jwtOptions;
        private readonly ILogger<WebUiService> _logger;
        /// <summary>
        /// One download at a time across all devices; a second request for the same build waits,
        /// then finds the folder ready.
        /// </summary>
        private readonly SemaphoreSlim _downloadLock = new(1, 1);

        public WebUiService(Commands cmds, IDeviceService deviceService, IOptionsMonitor<JwtIssuerOptions> jwtOptions, ILogger<WebUiService> logger)
        {
            _cmds = cmds;
            _deviceService = deviceService;
            _jwtOptions = jwtOptions;
            _logger = logger;
        }

        /// <summary>
        /// Built from the current secret on each use, so changing the secret makes every token
        /// issued before fail validation.
        /// </summary>
        private SymmetricSecurityKey SigningKey => new(Encoding.UTF8.GetBytes(_jwtOptions.CurrentValue.Secret));

        public async Task<string> GetWebUrl(CancellationToken cancellationToken, Device device, UserActionContext actionContext)
        {
            try
            {
                if (!device.IsCB || !_deviceService.IsConnectedToHub(device.DeviceId))
                    return $"https://{device.Address}";

                // GetWebFolder uses only BuildNumber; DeviceId is set here but does not affect the
                // path.
                var folder = GetWebFolder(new WebUiToken { DeviceId = device.DeviceId, BuildNumber = device.BuildNumber });
                // Checked without the lock for the common case; DownloadWebUi checks again once it
                // holds the lock.
                if (!Directory.Exists(folder))
                    await DownloadWebUi(cancellationToken, device, folder);

                // The token's hostname claim is the device address.
                return $"/{ManagementHubConst.WEB_UI_FOLDER}/{GenerateToken(device, device.Address)}/index.html";
            }
            catch (Exception e)
            {
                // Any failure, including cancellation or a failed download, is logged and yields
                // null.
                _logger.LogError(e, "/S={serial} Cannot provide the web UI", device.SerialNumber);
                return null;
            }
        }

        private async Task DownloadWebUi(CancellationToken cancellationToken, Device device, string folder)
        {
            // Awaited before the try, so a cancelled wait throws without reaching the finally and
            // never releases a lock it did not take.
            await _downloadLock.WaitAsync(cancellationToken);
            var archive = folder + ".zip";
            try
            {
                if (Directory.Exists(folder))
                    return;

                _logger.LogInformation("/S={serial} Downloading web UI of build <{build}> ...", device.SerialNumber, device.BuildNumber);
                Directory.CreateDirectory(Path.GetDirectoryName(folder)!);
                // The stream is disposed at the end of this block, so the archive is complete and
                // closed before extraction reads it.
                await using (var stream = File.Create(archive))
                {
                    var result = await _cmds.GetCBWebUI(cancellationToken, device, stream);
                    // Propagates to GetWebUrl, which logs it and returns null; the finally removes
                    // the partial archive.
                    if (result != CommResults.NoError)
                        throw new IOException($"Downloading the web UI failed ({result})");
                }

                // Extracting into a .tmp folder and then moving it means the final folder exists
                // only after a full extraction, so the existence checks never see a partial UI.
                ZipFile.ExtractToDirectory(archive, folder + ".tmp", true);
                Directory.Move(folder + ".tmp", folder);
            }
            finally
            {
                // Runs on success and on failure: the archive and any leftover .tmp folder are
                // removed, and the lock is released last.
                if (File.Exists(archive))
                    File.Delete(archive);
                if (Directory.Exists(folder + ".tmp"))
                    Directory.Delete(folder + ".tmp", true);
                _downloadLock.Release();
            }
        }

        /// <summary>
        /// A build number "B" maps to DataPath/WEB_UI_FOLDER/ followed by WEB_UI_BUILDNR_PREFIX +
        /// "B"; a null build number leaves just the prefix.
        /// </summary>
        public string GetWebFolder(WebUiToken token)
            => Path.Combine(EnvironmentHelper.DataPath, ManagementHubConst.WEB_UI_FOLDER, ManagementHubConst.WEB_UI_BUILDNR_PREFIX + token.BuildNumber);

        public string GenerateToken(Device device, string hostname)
        {
            // Null values are stored as empty strings, so ParseWebUiToken returns "" rather than
            // null for them.
            var descriptor = new SecurityTokenDescriptor
            {
                Subject = new ClaimsIdentity([
                    new Claim(CLAIM_DEVICE_ID, device.DeviceId ?? ""),
                    new Claim(CLAIM_BUILD_NUMBER, device.BuildNumber ?? ""),
                    new Claim(CLAIM_HOSTNAME, hostname ?? "")
                ]),
                Expires = DateTime.UtcNow.Add(TokenLifetime),
                SigningCredentials = new SigningCredentials(SigningKey, SecurityAlgorithms.HmacSha256)
            };
            var handler = new JwtSecurityTokenHandler();
            // Returns the compact JWT string that GetWebUrl puts into the URL path.
            return handler.WriteToken(handler.CreateToken(descriptor));
        }

        /// <summary>
        /// Returns the validated token, or null if it is invalid or expired
        /// </summary>
        public SecurityToken ValidateToken(string token)
        {
            try
            {
                // Checks the HMAC signature against the current key and the expiry; issuer and
                // audience are not checked. A malformed string also ends in the catch and gives
                // null.
                new JwtSecurityTokenHandler().ValidateToken(token, new TokenValidationParameters
                {
                    ValidateIssuer = false,
                    ValidateAudience = false,
                    IssuerSigningKey = SigningKey
                }, out var validated);
                return validated;
            }
            catch (Exception e)
            {
                _logger.LogDebug(e, "Invalid web UI token");
                return null;
            }
        }

        public WebUiToken? ParseWebUiToken(SecurityToken token)
        {
            // Null and non-JWT tokens give null.
            if (token is not JwtSecurityToken jwt)
                return null;

            // Takes the first claim of the type; a missing claim gives null.
            string Claim(string type) => jwt.Claims.FirstOrDefault(x => x.Type == type)?.Value;
            return new WebUiToken
            {
                DeviceId = Claim(CLAIM_DEVICE_ID),
                BuildNumber = Claim(CLAIM_BUILD_NUMBER),
                Hostname = Claim(CLAIM_HOSTNAME)
            };
        }
    }
}

/*
 * Calls the management service's HTTP API for device license info, device replacement, firmware
 * listings and service licenses. The constructor picks the base URL, gets one HttpClient from the
 * injected factory and sets a signed JWT carrying the hardware id as its default Authorization
 * header, so every later call sends that same header. The RSA key and the signing credentials are
 * static lazies, shared by all instances and built when the first token is made. Both firmware
 * calls clean up their lists with FixVersionStrings. The license and replacement calls log
 * failures and return null or false, while the two firmware calls log and rethrow.
 */
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;
using LorviRio.MgmtTool.Shared.Configuration;
using LorviRio.MgmtTool.Shared.FPMgmt.Model;
using LorviRio.MgmtTool.Shared.Helpers;
using LorviRio.MgmtTool.Shared.Interfaces;

namespace LorviRio.MgmtTool.Shared.FPMgmt;

public class FpMgmtHttpClient : IFpMgmtHttpClient
{
    private readonly HttpClient _client;
    private readonly ILogger<FpMgmtHttpClient> _logger;

    /// <summary>
    /// The header is sent as this scheme name, a space and then the token.
    /// </summary>
    private const string AUTH_SCHEME_PREFIX = "WVBearer";

    public FpMgmtHttpClient(ICommunicationFactory communicationFactory, IOptionsMonitor<FeaturePackConfig> featurePackOptionsMonitor, ILogger<FpMgmtHttpClient> logger, string? serviceUrl = null)
    {
        var appConfig = featurePackOptionsMonitor.CurrentValue;

        // The URL is chosen in this order: a non-empty serviceUrl argument, then the monitored
        // config's ManagementServiceURL, then the value from a newly constructed
        // FeaturePackConfig, which also covers a null CurrentValue. The chosen string must be an
        // absolute URI, or the Uri constructor throws.
        var serviceUrlActual = !string.IsNullOrEmpty(serviceUrl) ? serviceUrl
            : appConfig?.ManagementServiceURL
            ?? new FeaturePackConfig().ManagementServiceURL;

        _client = communicationFactory.CreateHttpClient();

        _client.BaseAddress = new Uri(serviceUrlActual);

        // This must run before GenerateToken, because GenerateToken logs through _logger when it
        // fails.
        _logger = logger;

        // The token is made once per instance and expires ten minutes after construction, and
        // nothing in this class sets the header again.
        string token = GenerateToken(HardwareUtils.GetHardwareId());
        _client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue(AUTH_SCHEME_PREFIX, token);
    }

    /// <summary>
    /// Built once, on first use, and shared by every instance: the key bytes are read as UTF-8 text
    /// and imported as PEM.
    /// </summary>
    private static readonly Lazy<RSA> LazyRsa = new(() =>
    {
        var rsa = RSA.Create();
        var pemChars = Encoding.UTF8.GetString(VLINK_PRO_CLIENT_KEY).ToCharArray();
        rsa.ImportFromPem(pemChars);
        return rsa;
    });

    /// <summary>
    /// Wraps the shared RSA key for RS256 signing; reading Value loads LazyRsa first.
    /// </summary>
    private static readonly Lazy<SigningCredentials> LazySigningCredentials = new(() =>
        new SigningCredentials(new RsaSecurityKey(LazyRsa.Value), SecurityAlgorithms.RsaSha256));

    private static ReadOnlySpan<byte> VLINK_PRO_CLIENT_KEY => "<CLIENT_PRIVATE_KEY_PEM>"u8;

    /// <summary>
    /// Writes each UTF-8 byte of input as a hex literal and joins them with commas, so "AB" gives
    /// "0x41, 0x42".
    /// </summary>
    public static string ToHexLiteralByteArrayString(string input)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(input);
        string[] hexStrings = new string[bytes.Length];

        for (int i = 0; i < bytes.Length; i++)
        {
            hexStrings[i] = string.Format("0x{0:X2}", bytes[i]);
        }

        return string.Join(", ", hexStrings);
    }

    /// <summary>
    /// Builds a JWT with fixed issuer and audience strings, one claim named "hardwareId" (taken
    /// from nameof) and an expiry ten minutes from now in UTC, then signs it with the shared RS256
    /// credentials and serializes it. Any exception, including a failure to import the key, is
    /// logged and the method returns null.
    /// </summary>
    public string GenerateToken(string hardwareId)
    {
        try
        {
            var claims = new Claim[] { new (nameof(hardwareId), hardwareId) };
            var jwtToken = new JwtSecurityToken("vSolutionLinkPro", "FPMgmt", claims, expires: DateTime.UtcNow.AddMinutes(10), signingCredentials: LazySigningCredentials.Value);
            return new JwtSecurityTokenHandler().WriteToken(jwtToken);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to generate FPMgmt-Access token");
            return null;
        }
    }

    /// <summary>
    /// GetFromJsonAsync throws on a non-success status as well as on network or JSON errors, so
    /// each of these failures reaches the catch and returns null.
    /// </summary>
    public async Task<DeviceLicenseInfo?> GetDeviceLicenseInfo(string serialNumber, string macAddress)
    {
        try
        {
            return await _client.GetFromJsonAsync<DeviceLicenseInfo>($"/api/activation/license-info/{serialNumber}/{macAddress}");
        }
        catch (Exception ex)
        {
            // serialNumber is passed twice, once for the /S= prefix placeholder and once for the
            // message text.
            _logger.LogError(ex, "/S={serial} {methodName}: Failed to retrieve license-info from FpMgmt API for device <{serialNumber}> / mac-address <{macAddress}>", serialNumber, nameof(GetDeviceLicenseInfo), serialNumber, macAddress);
            return null;
        }
    }

    public async Task<bool> RequestDeviceReplacement(DeviceReplacementRequest request)
    {
        try
        {
            // Only the status code is read and the response body is ignored; an exception also
            // gives false.
            var response = await _client.PostAsJsonAsync($"/api/devicereplacement", request);
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "/S={serial} {methodName}: Failed to request device-replacement via FpMgmt API for device <{serialNumber}>", request.SerialNumberOld, nameof(RequestDeviceReplacement), request.SerialNumberOld);
            return false;
        }
    }

    public async Task<List<ApiFirmwareInfo>> GetFirmwareInfos()
    {
        try
        {
            var fwList = await _client.GetFromJsonAsync<List<ApiFirmwareInfo>>($"/api/firmware/info");
            FixVersionStrings(fwList);
            return fwList;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get firmware info entries from FpMgmt API");
            // These firmware calls rethrow after logging, unlike the license calls, so the caller
            // sees the exception.
            throw;
        }
    }

    public async Task<List<ApiFirmwareInfo>> GetLatestVersions()
    {
        try
        {
            var latestFw = await _client.GetFromJsonAsync<List<ApiLatestFirmwareInfo>>("/api/firmware/info/latest");
            // Several models can share one firmware file, and grouping by DownloadPath keeps the
            // first entry's FirmwareFile for each path, so models A and B with the same path give
            // one item and the model names are dropped.
            var result = latestFw.GroupBy(x => x.FirmwareFile.DownloadPath).Select(x => x.First().FirmwareFile).ToList();
            FixVersionStrings(result);
            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get firmware info entries from FpMgmt API");
            throw;
        }
    }

    /// <summary>
    /// Changes the entries in place; the list itself keeps the same items.
    /// </summary>
    private static void FixVersionStrings(List<ApiFirmwareInfo> rs)
    {
        foreach (var firmwareInfo in rs)
        {
            // Removes one leading v or V when a digit and at least one more character follow:
            // "v1.2.3" becomes "1.2.3", and "1.2" stays "1.2" because V? matches empty. "v1" fails
            // .+ and stays unchanged.
            firmwareInfo.Version = System.Text.RegularExpressions.Regex.Replace(firmwareInfo.Version, "^(v|V?)([0-9].+)$", "$2");
            // Replaces Compatibles with a new list of lowercased names, e.g. "ModelX" becomes
            // "modelx".
            firmwareInfo.Compatibles = firmwareInfo.Compatibles.Select(x => x.ToLowerInvariant()).ToList();
        }
    }

    public async Task<ServiceLicense?> RequestServiceLicenseTrial(ServiceLicenseRequest request)
    {
        try
        {
            var response = await _client.PostAsJsonAsync("/api/servicelicense/trial", request);
            // On a success status the deserialized license is returned; any other status is logged
            // as a warning and gives null, as does any exception.
            if (response.IsSuccessStatusCode)
            {
                var serviceLicense = await response.Content.ReadFromJsonAsync<ServiceLicense>();
                return serviceLicense;
            }
            _logger.LogWarning("Failed to get trial license: {statusCode}", response.StatusCode);
            return null;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to request trial license for {name}", request.ContactName);
            return null;
        }
    }

    public async Task<ServiceLicense?> RenewServiceLicense(ServiceLicenseRenewRequest request)
    {
        try
        {
            // Follows the same pattern as the trial request: a deserialized license on success,
            // otherwise null.
            var response = await _client.PostAsJsonAsync("/api/servicelicense/renew", request);
            if (response.IsSuccessStatusCode)
            {
                var serviceLicense = await response.Content.ReadFromJsonAsync<ServiceLicense>();
                return serviceLicense;
            }
            _logger.LogWarning("Failed to renew license: {statusCode}", response.StatusCode);
            return null;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to renew license for key {licenseKey}", request.LicenseKey);
            return null;
        }
    }

    public async Task<bool> TransferLicense(ServiceLicenseTransferRequest request)
    {
        try
        {
            var response = await _client.PostAsJsonAsync("/api/servicelicense/transfer", request);
            // Returns true only on a success status and does not read the body; every outcome is
            // logged with the source and target ids.
            if (response.IsSuccessStatusCode)
            {
                _logger.LogWarning("Transfered license from {sourceHardware} to {targetHardware} successfully", request.SourceHardwareId, request.TargetHardwareId);
                return true;
            }
            _logger.LogWarning("Failed to transfer license from {sourceHardware} to {targetHardware} with status-code {statusCode}", request.SourceHardwareId, request.TargetHardwareId, response.StatusCode);
            return false;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to transfer license from {sourceHardware} to {targetHardware}", request.SourceHardwareId, request.TargetHardwareId);
            return false;
        }
    }
}

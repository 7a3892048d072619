/*
 * Handles a device's reverse login request. It parses the fixed-layout parameter block and finds
 * or creates the registration record for the device's MAC. It then checks the device's hash
 * against the stored custom secret, the shared default secret and the pending secret, in that
 * order. On success it marks the socket as logged in and answers with a hash built from a fresh
 * server nonce, then onboards the device or leaves it pending, depending on its access permission.
 * If no secret matches, it sends an access-denied error. If validation is impossible at the
 * moment, it sends a busy error instead.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Text;
using Microsoft.Extensions.Options;
using LorviRio.MgmtTool.Api.Interfaces;
using LorviRio.MgmtTool.Api.Services.DeviceHub.Onboarding;
using LorviRio.MgmtTool.Api.Services.DeviceHub.WebSocketServer;
using LorviRio.MgmtTool.Api.Services.RallaRenCommunicator.RallaRen;
using LorviRio.MgmtTool.Dal.Enums;
using LorviRio.MgmtTool.Dal.Models;
using LorviRio.MgmtTool.Shared.Configuration;
using LorviRio.MgmtTool.Shared.Helpers;
using LorviRio.MgmtTool.Shared.Interfaces;
using LorviRio.MgmtTool.Shared.Services;
using LorviRio.MgmtTool.Shared.RallaRen;

namespace LorviRio.MgmtTool.Api.Services.DeviceHub.CommandProcessing;

public class LoginRemoteProcessor : ClientCommandProcessorBase, IClientCommandProcessor
{
    private readonly IWebSocketConnectionManager _connectionManager;
    private readonly ILogger<LoginRemoteProcessor> _logger;
    private readonly IDeviceRegistrationManager _registrationManager;
    private readonly IOnboardingService _onboardingService;
    private readonly Commands _cmds;
    private readonly ICryptoService _cryptoService;
    private readonly DeviceManagementConfig _deviceManagementConfig;
    /// <summary>
    /// Shared fallback secret, decrypted once in the constructor and kept as a UTF-8 string.
    /// Process tries it whenever a custom secret fails or the registration has no secret.
    /// </summary>
    private readonly string _defaultSecret;

    private readonly IDeviceService _deviceService;
    /// <summary>
    /// Static, so all instances share it. Process increments it on entry and decrements it in
    /// finally, so the value logged as [n] is the number of logins in progress at that moment, not
    /// a running total.
    /// </summary>
    private static int _counter;


    public LoginRemoteProcessor(IWebSocketConnectionManager connectionManager,
        IDeviceRegistrationManager registrationManager,
        IOnboardingService onboardingService,
        Commands cmds,
        ICryptoService cryptoService,
        IOptions<DeviceManagementConfig> deviceManagementConfig,
        ILogger<LoginRemoteProcessor> logger,
        IDeviceService deviceService)
    {
        _connectionManager = connectionManager;
        _registrationManager = registrationManager;
        _onboardingService = onboardingService;
        _cmds = cmds;
        _cryptoService = cryptoService;
        _deviceManagementConfig = deviceManagementConfig.Value;
        _logger = logger;
        _defaultSecret = Encoding.UTF8.GetString(cryptoService.GetDecryptedKey(EncryptionTarget.RallaRen));
        _deviceService = deviceService;
    }

    public override Cmd Command => Cmd.ReverseLoginRequest;

    /// <summary>
    /// Decides whether a new registration starts as Granted. It returns true only when the serial
    /// matches a stored device and the received MAC equals one of that device's non-empty Mac1,
    /// Mac2 or MacWlan values. An empty serial or an unknown device gives false.
    /// </summary>
    private bool IsKnownDevice(string serial, string macAddress)
    {
        if (string.IsNullOrEmpty(serial)) return false;

        var device = _deviceService.Get(serial, DeviceReadOptions.AllProperties);

        if (device != null)
        {
            // Both sides have dashes turned into colons and are compared case-insensitively, so
            // "AA-BB-CC-DD-EE-FF" matches a stored "aa:bb:cc:dd:ee:ff".
            string normalizedInputMac = macAddress.Replace("-", ":");

            var possibleMacs = new List<string>();

            if (!string.IsNullOrEmpty(device.Mac1)) possibleMacs.Add(device.Mac1);
            if (!string.IsNullOrEmpty(device.Mac2)) possibleMacs.Add(device.Mac2);
            if (!string.IsNullOrEmpty(device.MacWlan)) possibleMacs.Add(device.MacWlan);

            foreach (var dbMac in possibleMacs)
            {
                string normalizedDbMac = dbMac.Replace("-", ":");
                if (normalizedInputMac.Equals(normalizedDbMac, StringComparison.InvariantCultureIgnoreCase))
                {
                    _logger.LogDebug("/S={serial} is already known -> GRANT", serial);
                    return true;
                }
            }
        }

        return false;
    }

    public override async Task<bool> Process(RawResult result, RallaRenCommand cmd, int socketId, string deviceId)
    {
        try
        {
            var localCounter = Interlocked.Increment(ref _counter);

            // The parameter block is read in order: a 16-byte secret hash, a 16-byte client nonce,
            // a 4-byte serial and 17 bytes of MAC text, with curIdx advancing past each field.
            int curIdx = 0;
            byte[] secretHashBytes = new byte[16];
            byte[] cNonceBytes = new byte[16];
            byte[] fouCbSerNr = new byte[4];
            byte[] cbMac = new byte[17];

            Array.Copy(cmd.Param, curIdx, secretHashBytes, 0, secretHashBytes.Length);
            curIdx += secretHashBytes.Length;
            Array.Copy(cmd.Param, curIdx, cNonceBytes, 0, cNonceBytes.Length);
            curIdx += cNonceBytes.Length;
            Array.Copy(cmd.Param, curIdx, fouCbSerNr, 0, fouCbSerNr.Length);
            curIdx += fouCbSerNr.Length;
            Array.Copy(cmd.Param, curIdx, cbMac, 0, cbMac.Length);

            // The serial is a big-endian 32-bit integer rendered in decimal, e.g. bytes 00 00 30
            // 39 give "12345".
            string serialNumber = BinaryPrimitives.ReadInt32BigEndian(fouCbSerNr).ToString();
            // 17 bytes hold a MAC written as six hex pairs with five separators, e.g.
            // "AA:BB:CC:DD:EE:FF".
            string macAddress = Encoding.UTF8.GetString(cbMac);

            // Any length other than 16+16+4+17 = 53 is logged as a warning, but the fields have
            // already been copied and processing continues.
            _logger.Log(cmd.Param.Length != 53 ? LogLevel.Warning : LogLevel.Debug,
                "/S={serial}/SC={socketId}/M={mac} [{n}] Received LoginRemote '{param}' (length={length}), Command={command}",
                serialNumber, socketId, macAddress, localCounter,
                BinaryHelper.ByteArrayToString(cmd.Param, 60), cmd.Param.Length,
                BinaryHelper.ByteArrayToString(cmd.ToByteArray(), 20));

            _logger.LogInformation(
                "/S={serial}/SC={socketId}/M={mac} [{n}] Processing WP_LOGIN_REQUEST ...", serialNumber, socketId,
                macAddress, localCounter);

            // An empty MAC is only logged; the registration lookup still runs with it.
            if (string.IsNullOrWhiteSpace(macAddress))
                _logger.LogWarning("/S={serial}/SC={socketId}/M={mac} [{n}] No Mac received", serialNumber, socketId,
                    macAddress, localCounter);

            // Registrations are keyed by MAC. A missing one is created and saved at once, Granted
            // if IsKnownDevice matches and Unknown otherwise, with an empty secret, so the
            // default-secret branch below handles it.
            var registrationInfo = _registrationManager.GetRegistrationInfo(macAddress);

            if (registrationInfo is null)
            {
                _logger.LogInformation("/S={serial}/SC={socketId} Adding new registration info ...", serialNumber,
                    socketId);

                registrationInfo = new DeviceRegistrationInfo
                {
                    AccessPermission = IsKnownDevice(serialNumber, macAddress) ? DeviceAccessPermission.Granted : DeviceAccessPermission.Unknown,
                    MacAddress = macAddress,
                    SerialNumber = serialNumber,
                    Secret = string.Empty,
                };
                await _registrationManager.AddOrUpdateRegistrations([registrationInfo], true, false, false);
            }

            // Minimal device holding only the serial and protocol version V2; this is what the
            // reply helpers are given.
            var device = new Device
            {
                SerialNumber = serialNumber,
                DeviceType = new DeviceType
                {
                    RallaRenVersion = RallaRenVersion.V2
                }
            };

            string? validSecret = null;

            var hasRegistrationSecret = !string.IsNullOrEmpty(registrationInfo.Secret);
            var hasRegistrationPendingSecret = !string.IsNullOrEmpty(registrationInfo.PendingSecret);

            // When a custom or pending secret is stored, the crypto service must be able to
            // validate. If it cannot, the device gets a busy reply and Process returns true
            // without changing the registration.
            if (hasRegistrationSecret || hasRegistrationPendingSecret)
            {
                if (!_cryptoService.CanValidate())
                {
                    await HandleBusy(socketId, serialNumber, device);
                    return true;
                }

                // The first secret whose hash validates becomes validSecret, and the login
                // response is later built from it.
                if (hasRegistrationSecret && await _cryptoService.ValidateHash(secretHashBytes, cNonceBytes, registrationInfo.Secret!) is true)
                {
                    validSecret = registrationInfo.Secret;
                    _logger.LogDebug("/S={serial}/SC={socketId} logged in with <CUSTOM> secret", serialNumber,
                        socketId);
                }
                else if (await _cryptoService.ValidateHash(secretHashBytes, cNonceBytes, _defaultSecret) is true)
                {
                    validSecret = _defaultSecret;
                    _logger.LogDebug(
                        "/S={serial}/SC={socketId} logged in with <DEFAULT> secret (although CUSTOM secret available)",
                        serialNumber, socketId);
                }
                else if (hasRegistrationPendingSecret && await _cryptoService.ValidateHash(secretHashBytes, cNonceBytes, registrationInfo.PendingSecret!) is true)
                {
                    validSecret = registrationInfo.PendingSecret;
                    _logger.LogInformation("/S={serial}/SC={socketId} logged in with <PENDING> secret", serialNumber,
                        socketId);
                }
                else
                {
                    // No secret matched. Both stored secrets are cleared, the permission becomes
                    // Reconnected and the record is saved. validSecret stays null, so the attempt
                    // is rejected below.
                    _logger.LogWarning(
                        "/S={serial}/SC={socketId} login failed, using <INVALID> secret. Setting AccessPermission = Reconnected. Secrets({hasSecret}/{hasPendingSecret}))",
                        serialNumber, socketId,
                        !string.IsNullOrEmpty(registrationInfo.Secret),
                        !string.IsNullOrEmpty(registrationInfo.PendingSecret));
                    registrationInfo.Secret = null;
                    registrationInfo.PendingSecret = null;
                    registrationInfo.AccessPermission = DeviceAccessPermission.Reconnected;
                    await _registrationManager.AddOrUpdateRegistrations([registrationInfo], true, false, true);
                }
            }
            else if (await _cryptoService.ValidateHash(secretHashBytes, cNonceBytes, _defaultSecret) is true)
            {
                // A registration with no secrets can log in only with the default secret.
                validSecret = _defaultSecret;
                _logger.LogDebug("/S={serial}/SC={socketId} logged in new device with <DEFAULT> secret",
                    serialNumber, socketId);
            }
            else
            {
                _logger.LogWarning("/S={serial}/SC={socketId} login of new device failed, using <INVALID> secret",
                    serialNumber, socketId);
            }


            // The socket is marked logged in with serial and MAC before the response is sent. A
            // failed send is only logged; it neither undoes the login nor stops onboarding.
            if (!string.IsNullOrEmpty(validSecret))
            {
                _connectionManager.Login(socketId, serialNumber, macAddress);

                _logger.LogDebug("/S={serial}/SC={socketId} Secret-validation succeeded ", serialNumber, socketId);

                if (await SendLoginResponse(validSecret, cNonceBytes, device))
                {
                    _logger.LogDebug("/S={serial}/SC={socketId} LoginResponse sent successful", serialNumber,
                        socketId);
                }
                else
                {
                    _logger.LogWarning("/S={serial}/SC={socketId} Failed to send LoginResponse", serialNumber,
                        socketId);
                }
            }
            else
            {
                // Rejection sends AccessDenied, the default error of SendErrorResponse, and
                // returns false, skipping onboarding.
                await SendErrorResponse(device, socketId);
                _logger.LogError("/S={serial}/SC={socketId} Secret-validation failed", serialNumber, socketId);
                return false;
            }

            // Only Granted devices are onboarded. Any other permission, such as Unknown for a
            // newly seen device, leaves the socket in OnboardingState.Pending.
            if (registrationInfo.AccessPermission == DeviceAccessPermission.Granted)
            {
                if (await _onboardingService.EnsureDeviceOnboarded(serialNumber, registrationInfo.MacAddress))
                {
                    _logger.LogDebug(
                        "/S={serial}/SC={socketId} Device with serial no <{serialNumber}> connected to MgmtHub",
                        device.DeviceId, socketId, serialNumber);
                }
                else
                {
                    _logger.LogError(
                        "/S={serial}/SC={socketId} Device with serial no <{serialNumber}> resulted in onboarding error",
                        device.DeviceId, socketId, serialNumber);
                }
            }
            else
            {
                _connectionManager.UpdateOnboardingState(socketId, OnboardingState.Pending);
                _logger.LogDebug(
                    "/S={serial}/SC={socketId} Device with serial no <{serialNumber}> has no access permissions",
                    device.DeviceId, socketId, serialNumber);
            }
        }
        finally
        {
            Interlocked.Decrement(ref _counter);
        }
        return true;
    }

    static LorviRio.MgmtTool.Shared.Helpers.ThreadSafeRandom _random = new ThreadSafeRandom();
    /// <summary>
    /// Answers a login that cannot be validated now with a Busy error. If the firmware supports a
    /// busy reply, a random Retry-After is drawn within the configured bounds and the socket is
    /// marked busy until then; e.g. a draw of 40 marks it busy until now plus 40 seconds. Otherwise
    /// a delay is drawn with bounds 10 and 25, the socket is marked busy for it, and this method
    /// waits it out before sending Busy with no wait time.
    /// </summary>
    private async Task HandleBusy(int socketId, string serialNumber, Device device)
    {
        ushort? retryAfter = null;

        var currentDevice = _deviceService.Get(serialNumber, DeviceReadOptions.ReadOnly);
        var supportsBusyReply = currentDevice != null && Api.Helpers.FWHelper.SupportsBusyResponse(currentDevice);

        if (supportsBusyReply)
        {
            var options = _deviceManagementConfig.ManagementHub;
            retryAfter = (ushort)_random.Next(options.RetryHashValidationSecondsLowerBound, options.RetryHashValidationSecondsUpperBound);
            _connectionManager.SetBusy(socketId, DateTime.UtcNow + TimeSpan.FromSeconds(retryAfter.Value));
        }
        else
        {
            var delayInS = _random.Next(10, 25);
            _connectionManager.SetBusy(socketId, DateTime.UtcNow + TimeSpan.FromSeconds(delayInS));
            _logger.LogDebug("/S={serial}/SC={socketId} Currently busy. Wait {seconds} seconds internally as for '{fwVersion}' BUSY is only regarded as error WITHOUT Retry-After.", serialNumber, socketId, delayInS, currentDevice?.FWVersion);
            await Task.Delay(delayInS * 1000);
        }

        _logger.LogInformation(
            "/S={serial}/SC={socketId} Currently busy. Stop login with retryAfter {retryAfter}!",
            serialNumber, socketId, retryAfter);
        await SendErrorResponse(device, socketId, error: RallaRenErrors.Busy, waitTime: retryAfter);
    }

    /// <summary>
    /// Builds the server's proof by combining a fresh server nonce with the client nonce and
    /// hashing that together with the validated secret. The hash and server nonce are sent within
    /// CommunicationTimeout, and the result is true only for CommResults.Success.
    /// </summary>
    private async Task<bool> SendLoginResponse(string secret, byte[] cNonce, Device dev)
    {
        byte[] vNonceBytes = _cryptoService.GenerateNonce();
        byte[] hashSrc = _cryptoService.CombineNonces(cNonce, vNonceBytes);
        var hashBytes = await _cryptoService.GenerateHash(Encoding.UTF8.GetBytes(secret), hashSrc);

        var cts = new CancellationTokenSource(_deviceManagementConfig.CommunicationTimeout);
        var result = await _cmds.SetReverseLoginResponse(cts.Token, dev, hashBytes, vNonceBytes);

        return result.CommResult == CommResults.Success;
    }

    /// <summary>
    /// Sends an error reply to ReverseLoginRequest. If the serial has no socket mapping yet, one to
    /// socketId is added for the send and removed afterwards; an existing mapping is left
    /// untouched.
    /// </summary>
    private async Task<bool> SendErrorResponse(Device dev, int socketId, RallaRenErrors error = RallaRenErrors.AccessDenied, ushort? waitTime = null)
    {
        var deviceId = dev.SerialNumber;

        bool removeWhenDone = false;

        if (!_connectionManager.TryGetSocketId(deviceId!, out var _))
        {
            _connectionManager.SetDeviceSocketMap(dev.SerialNumber, socketId);
            removeWhenDone = true;
        }

        var cts = new CancellationTokenSource(_deviceManagementConfig.CommunicationTimeout);
        var result = await _cmds.SetErrorResponse(cts.Token, dev, Cmd.ReverseLoginRequest, error, waitTime);

        if (removeWhenDone)
        {
            _connectionManager.ClearDeviceSocketMap(deviceId!);
        }

        return result.CommResult == CommResults.Success;
    }
}

using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LorviRio.MgmtTool.Api.Controllers;
using LorviRio.MgmtTool.Api.Helpers;
using LorviRio.MgmtTool.Api.Interfaces;
using LorviRio.MgmtTool.Api.Services.EventLogging;
using LorviRio.MgmtTool.Api.Services.RallaRenCommunicator.RallaRen;
using LorviRio.MgmtTool.Dal.Enums;
using LorviRio.MgmtTool.Dal.Models;
using LorviRio.MgmtTool.Shared.Configuration;
using LorviRio.MgmtTool.Shared.RallaRen;

namespace LorviRio.MgmtTool.Api.Controllers
{
    /// <summary>
    /// Registration-Controller is for routers to call home
    /// </summary>
    [Route("api/[controller]")]
    [ApiController]
    [ApiExplorerSettings(IgnoreApi = true)]
    public class RegistrationController : MtBaseController
    {

        /// <summary>
        /// Service to access the device-database
        /// </summary>
        private readonly IDeviceService _deviceService;

        /// <summary>
        /// Service for factoring Device-objects
        /// </summary>
        private readonly IDeviceFactory _deviceFactory;

        /// <summary>
        /// Service to  get the device-states
        /// </summary>
        private readonly IDeviceStateService _deviceStateService;


        private readonly IEventLogger _eventLogger;

        private readonly DeviceManagementConfig _options;
        private readonly Commands _cmds;
        /// <summary>
        /// Also sent as the Retry-After value in seconds while call-homes are refused.
        /// </summary>
        private const int STARTUP_TIME = 60; // seconds we need to wait after app start before accepting call-homes

        public RegistrationController(ILogger<RegistrationController> logger,
            IDeviceService deviceService,
            IEventLogger eventLogger,
            IDeviceFactory deviceFactory,
            IDeviceStateService deviceStateService,
            IOptions<DeviceManagementConfig> options,
            Commands cmds
            )
            : base(logger)
        {
            _deviceService = deviceService;
            _deviceFactory = deviceFactory;
            _deviceStateService = deviceStateService;
            _eventLogger = eventLogger;
            _cmds = cmds;
            _options = options.Value;
        }

        /// <summary>
        /// With the hub disabled this always accepts. With the hub enabled it refuses while the
        /// bootstrap time is unset, and for 60 seconds after it.
        /// </summary>
        private bool CanAccept(string serial)
        {
            if (!_options.ManagementHub.Enabled)
                return true; // hub-mode disabled, we can accept at all times


            // Bootstrap finished at T, so call-homes are accepted from T+60s onwards.
            if (StaticAppInfo.BootstrapFinishedUtc == null || DateTime.UtcNow < StaticAppInfo.BootstrapFinishedUtc.Value.AddSeconds(STARTUP_TIME))
            {
                // App is still in start-up-phase
                _logger.LogDebug("/S={serial} Do not accept calling-home after startup {BootstrapFinished}", serial, StaticAppInfo.BootstrapFinishedUtc);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Register a new Router
        /// </summary>
        [HttpPut("hello", Name = "CallHome")]
        [ProducesResponseType(typeof(string), StatusCodes.Status200OK)]
        public async Task<IActionResult> Hello()
        {
            // These start out set so the catch block can log and return them whenever a failure
            // occurs.
            string query = "";
            string ip = "";
            Device device = null;

            try
            {
                // Throws when no caller IP can be found, which the catch block turns into a 400.
                ip = GetRequestIP();

                // if MgmtHub is enabled we completely block the callHome-service ....
                if(_options.ManagementHub.Enabled )
                {
                    // While the hub is enabled, every call-home gets a 200 and nothing is stored.
                    _logger.LogDebug("Calling home received from <" + ip + "> ignored - MgmtHub is enabled");
                    return Ok();
                }


                query = HttpContext.Request.QueryString.ToString();

                _logger.LogDebug("Device called home from <" + ip + ">: " + query);

                // The device is built from the raw query string together with the caller IP.
                device = _deviceFactory.Create(query, ip);

                // test already existing device on readonly. if already exists and is currentlyConnected return ok.
                var alreadyExistingDevice_READONLY = _deviceService.GetUnfiltered(device.Key, DeviceReadOptions.ReadOnly);
               
                // we dont want to handle device, if already is connected to hub
                if (alreadyExistingDevice_READONLY != null && _deviceService.IsConnectedToHub(alreadyExistingDevice_READONLY.DeviceId))
                {
                    // A device already connected to the hub is answered with a 200 and left
                    // untouched.
                    return Ok();
                }

                // reject calling-home if we are currently in our start-up-phase
                if ( !CanAccept(device.SerialNumber) )
                {
                    // Retry-After tells the router how many seconds to wait before calling home
                    // again.
                    Response.Headers.RetryAfter = STARTUP_TIME.ToString();
                    return StatusCode(StatusCodes.Status503ServiceUnavailable, "App initialization in progress");
                }

                // If no candidate address answers with this serial number, the reply is a 422 that
                // lists the addresses tried.
                if ( ! await UseBestIp(device, alreadyExistingDevice_READONLY, ip) )
                {
                    _logger.LogWarning($"Cannot verify ip {ip}/{device.IpLan1}/{device.IpLan2}/{device.IpWlan} of device {device.SerialNumber}. Query: <{query}>");
                    return UnprocessableEntity(new { CallIp = ip, Lan1 = device.IpLan1, Lan2 = device.IpLan2, WiFi = device.IpWlan });
                }


                // Each poll is bounded by the configured communication timeout.
                var commandCancellation = new CancellationTokenSource(_options.CommunicationTimeout);
                // The sign of life is stamped before polling and saved together with the update
                // below.
                device.LastSignOfLivePreview = DateTime.UtcNow;
                await _deviceStateService.PollDeviceStates(new List<Device>() { device }, commandCancellation.Token);

                // Add or update device to database
                await _deviceService.UpdateFlatDeviceAsync(device.SerialNumber, _deviceFactory.CreateUpdateAction(device));

                if ( alreadyExistingDevice_READONLY == null)
                {
                    // new device
                    _eventLogger.Add(device.DeviceId, UserAction.Create, EventTrigger.CallingHome, EventResult.Success, "via Calling-Home");
                    // Only a device not seen before is logged as created and gets a 201 with its
                    // key. A known device gets a 200.
                    return Created($"/api/device/{device.Key}", device.Key);
                }
                else
                {
                    // device already exists
                    return Ok();
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Cannot process request <" + query + ">");
                // Any failure, including a serial-number query that does not time out, gets a 400
                // with whatever addresses are known. device may still be null here.
                return BadRequest(new { CallIp = ip, Lan1 = device?.IpLan1, Lan2 = device?.IpLan2, WiFi = device?.IpWlan });
            }
        }

        /// <summary>
        /// Helper function to determine which ips is the "firmware" serial-number if any at all using the MpcCommand GET_CB_SERIAL_NUM
        /// and update the Address in the passed device-object
        /// </summary>
        /// <remarks>when the device can have multiple ips (LAN1/LAN2/WLAN/etc) we check all of them to know which one is the "firmware" ip-address</remarks>
        /// <param name="d">the device to update (start_ip_address will remain). Provide all relevant informations found in the call-home-request</param>
        /// <param name="clientIP">the client remote-ip adress (new address to use if none of the others if proper active ip)</param>
        /// <returns>true if it identified the "firmware" ip-addresss; false otherwise.</returns>
        private async Task<bool> UseBestIp(Device d, Device cachedDevice, string clientIP)
        {

            clientIP = NetworkHelper.SplitIP(clientIP);
            List<string> ips2Try = new List<string>();

            // add default test-candidate and remote-ip
            ips2Try.Add(clientIP);

            //lets check all possible IPs the device could have
            if (!string.IsNullOrEmpty(d.IpLan1) && !ips2Try.Any(x => x == d.IpLan1))
                ips2Try.Add(d.IpLan1);

            if (!string.IsNullOrEmpty(d.IpLan2) && !ips2Try.Any(x => x == d.IpLan2))
                ips2Try.Add(d.IpLan2);

            if (!string.IsNullOrEmpty(d.IpWlan) && !ips2Try.Any(x => x == d.IpWlan))
                ips2Try.Add(d.IpWlan);


            string bestIP = null;

            foreach (var ip2test in ips2Try)
            {
                // if cached device has ip, and the ip is the one we want to test, we can stop further tests here
                if (cachedDevice != null && ip2test == cachedDevice.Address)
                {
                    bestIP = ip2test;
                    break;
                }

                // create a device-object for current testcase
                Device device2test = new Device();
                device2test.Address = ip2test;
                device2test.DeviceType = d.DeviceType;
                device2test.SerialNumber = d.SerialNumber;
                device2test.FWVersion = d.FWVersion;
                string serialnumber = "";
                try
                {
                    // Each candidate gets a fresh timeout, so four unreachable addresses can take
                    // four times CommunicationTimeout.
                    var commandCancellation = new CancellationTokenSource(_options.CommunicationTimeout);
                    if (device2test.IsCB)
                    {
                        var result = await _cmds.GetCBSerialnumber(commandCancellation.Token, device2test);
                        if (result != null && result.CommResult == CommResults.Ok)
                            serialnumber = result.Value.ToString();
                    }
                    if (device2test.IsPF4OrPF5)
                    {
                        var result = await _cmds.GetVZ2SerialNumber(commandCancellation.Token, device2test);
                        if (result != null && result.CommResult == CommResults.Ok)
                            serialnumber = result.Value.ToString();
                    }

                    // The address counts only when the device reached there reports the same
                    // serial number as the call-home.
                    if (serialnumber == d.SerialNumber)
                    {
                        bestIP = ip2test;
                        break;
                    }
                }
                catch (TaskCanceledException)
                {
                    // Only a timeout moves on to the next address. Any other exception leaves this
                    // method and aborts the call-home.
                    _logger.LogDebug($"Cannot reach device <{d.SerialNumber}> on <{ip2test}>");
                }
            }

            // did we find a positive candidate
            if ( !string.IsNullOrEmpty(bestIP) )
            {
                // Only Address changes. The LAN and WLAN fields keep the values reported in the
                // call-home.
                d.Address = bestIP;
                return true;
            }

            // On failure d.Address keeps whatever value it had before.
            return false;
        }
    }
}

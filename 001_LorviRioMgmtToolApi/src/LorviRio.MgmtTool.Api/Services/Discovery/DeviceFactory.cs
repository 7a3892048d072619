/*
 * Turns a raw discovery reply string into a Device. The public Create decodes and normalises the
 * string, splits it on '&' and hands fields at fixed positions to the private Create. That method
 * reuses a stored device with the same serial, or makes a new one with existing or fresh metadata,
 * then fills in its properties. TryGetIp turns integer-encoded addresses into dotted strings
 * checked against ipRegex. CreateUpdateAction packages the parsed values as a delegate that copies
 * them onto another Device instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using LorviRio.MgmtTool.Api.Helpers;
using LorviRio.MgmtTool.Api.Interfaces;
using LorviRio.MgmtTool.Dal.Enums;
using LorviRio.MgmtTool.Dal.Models;

namespace LorviRio.MgmtTool.Api.Services.Discovery;

public class DeviceFactory : MtBaseService, IDeviceFactory
{
    private readonly IDeviceTypeService _deviceTypeService;

    private readonly IDeviceService _deviceService;

    private readonly System.Text.RegularExpressions.Regex ipRegex =
        new System.Text.RegularExpressions.Regex(
            @"^(?:(?:25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)\.){3}(?:25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)$");
    
    private readonly IServiceScopeFactory _serviceScopeFactory;

    public DeviceFactory(ILogger<DeviceFactory> logger, 
        IDeviceTypeService deviceTypeService,
        IDeviceService deviceService,
        IServiceScopeFactory serviceScopeFactory) : base(logger)
    {
        _deviceTypeService = deviceTypeService;
        _deviceService = deviceService;
        _serviceScopeFactory = serviceScopeFactory;
    }

    public Device Create(string discoveryString, string ip)
    {
        // Decoding comes first, so an encoded separator such as %26 becomes '&' before the split.
        discoveryString = System.Net.WebUtility.UrlDecode(discoveryString);

        if (discoveryString.StartsWith("?"))
            discoveryString = discoveryString.Substring(1);

        discoveryString = discoveryString.Replace("\r\n", "");
        // Removes this request prefix wherever it appears, so that field 0 is the part passed on
        // as the serial.
        discoveryString = discoveryString.Replace("2_req_vz_list?", "");

        // Empty entries are dropped, so a doubled '&' shifts every later field down one position.
        var splitData = discoveryString.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries);
        ip = NetworkHelper.SplitIP(ip);
        // At least seven fields are needed because field 6 is the description; fields 3, 5, 9 and
        // 11 are never read. A nine-field reply takes VZConnected and presentation mode from
        // fields 7 and 8 and passes null for mirroring and the three interface addresses; with
        // seven fields, both of those values default to "0".
        if (splitData.Length >= 7)
        {
            return Create(splitData[0],
                splitData[1],
                splitData[2],
                splitData[4],
                splitData[6],
                Get(splitData, 7, "0"),
                Get(splitData, 8, "0"),
                ip,
                Get(splitData, 10, null), //mirroringOn
                Get(splitData, 12, null), //lan1
                Get(splitData, 13, null), //lan2
                Get(splitData, 14, null)); //wlan
        }
        
        
        // Shorter replies produce null, so callers must handle a missing device.
        return null;
    }

    /// <summary>
    /// Returns the field at index i, or def when the reply is too short.
    /// </summary>
    private string Get(string[] splitData, int i, string def)
    {
        if (i < splitData.Length)
            return splitData[i];
        return def;
    }

    private Device Create(string serial,
        string version,
        string model,
        string ethMode,
        string description,
        string VZConnected,
        string presentationMode,
        string address,
        string mirroringOn = null,
        string lan1IP = null,
        string lan2IP = null,
        string wlanIP = null)
    {
        // A stored device with this serial is updated in place and keeps its identity; only an
        // unknown serial produces a new Device.
        var device = _deviceService.Get(serial, DeviceReadOptions.AllProperties);
        if (device == null)
        {
            device = new Device();
            _logger.LogTrace("/S={serial} Create new device", serial);
            // The metadata service is resolved from a short-lived scope that is disposed once the
            // metadata is loaded.
            using (var scope = _serviceScopeFactory.CreateScope())
            {
                var deviceMetaService = scope.ServiceProvider.GetRequiredService<IDeviceMetaService>();
                device.DeviceMeta = deviceMetaService.GetDeviceMetasfromRepo(new List<string> {serial}, true).FirstOrDefault();
                if (device.DeviceMeta == null)
                {
                    _logger.LogTrace("/S={serial} Create new device with new meta", serial);
                    device.DeviceMeta = new DeviceMeta() {SerialNumber = serial};
                }
                else
                {
                    _logger.LogTrace("/S={serial} Create new device with new existing meta", serial);
                }
            }
        }

        // From here on, both new and stored devices are overwritten with the reply's values and
        // marked Ready with a fresh preview timestamp.
        device.CurrentStates.OperatingState = OperatingState.Ready;
        device.LastSignOfLivePreview = DateTime.UtcNow;
        device.SerialNumber = serial;
        device.FWVersion = version;
        // If the type service cannot map the model, DeviceType is null, the error is logged and
        // DeviceTypeId keeps its previous value.
        device.DeviceType = _deviceTypeService.GetDeviceTypeForDiscovery(model, true);
        if (device.DeviceType != null)
        {
            device.DeviceTypeId = device.DeviceType.Id;
        }
        else
        {
            _logger.LogError("The devicetype for <" + model + "> cannot be determined.");
        }
        
        // A field of ETH=12 yields 12; Convert.ToInt32 throws FormatException for any other
        // non-numeric text.
        device.EthernetMode = Convert.ToInt32(ethMode.Replace("ETH=", ""));
        device.Description = description;
        // Devices of type CVB are always recorded with VZConnected 0, whatever the reply says.
        device.VZConnected = device.DeviceType?.Type == "CVB"
            ? 0
            : Convert.ToInt32(VZConnected);
        device.PresentationMode = Convert.ToInt32(presentationMode);
        // An empty address keeps the device's previous one.
        if(!String.IsNullOrEmpty(address))
            device.Address = address;
        
        // Line breaks are stripped; a value that is not an integer leaves MirroringOn unchanged,
        // and any nonzero integer sets it to true.
        var filteredMirrorOn = (mirroringOn ?? "").Replace(Environment.NewLine, string.Empty);
        if (!string.IsNullOrEmpty(filteredMirrorOn))
        {
            if (int.TryParse(filteredMirrorOn, out var miror))
            {
                device.MirroringOn = Convert.ToBoolean(miror);
            }
        }

        // Each interface address is replaced only when its field holds a valid, nonzero address;
        // otherwise the old value stays.
        if (TryGetIp(lan1IP, out var lan1))
        {
            device.IpLan1 = lan1;
        }

        if (TryGetIp(lan2IP, out var lan2))
        {
            device.IpLan2 = lan2;
        }

        if (TryGetIp(wlanIP, out var wlan))
        {
            device.IpWlan = wlan;
        }

        return device;
    }

    public Action<Device> CreateUpdateAction(Device device)
    {

        // The returned delegate captures the parsed device and copies its values onto whatever
        // Device it is invoked with.
        Action<Device> incomingInformation = d =>
        {
            // Metadata and serial are copied only when the target has Id 0, so those of a record
            // with an Id are left untouched.
            if (d.Id == 0)
            {
                d.DeviceMeta = device.DeviceMeta;
                d.SerialNumber = device.SerialNumber;
            }
            
            d.CurrentStates.OperatingState = device.CurrentStates.OperatingState;
            d.LastSignOfLivePreview = device.LastSignOfLivePreview;
            d.FWVersion = device.FWVersion;
            d.DeviceType = device.DeviceType;
            d.DeviceTypeId = device.DeviceTypeId;
            d.EthernetMode = device.EthernetMode;
            d.Description = device.Description;
            d.VZConnected = device.VZConnected;
            d.VZConnectionState = device.VZConnectionState;
            d.PresentationMode = device.PresentationMode;
            d.MirroringOn = device.MirroringOn;
            
            d.IpLan1 = device.IpLan1;
            d.IpLan2 = device.IpLan2;
            d.IpWlan = device.IpWlan;
            // As in Create, an empty address never clears an existing one.
            if(!String.IsNullOrEmpty(device.Address))
                d.Address = device.Address;
        };
        return incomingInformation;
    }

    private bool TryGetIp(string urlPart, out string ipAsString)
    {
        ipAsString = null;
        if (string.IsNullOrEmpty(urlPart))
            return false;
        
        try
        {
            // The part is split at '='; a part with no value after '=' or with a non-integer value
            // returns false without logging.
            var valuePart = urlPart.Split('=', StringSplitOptions.RemoveEmptyEntries);
            if (valuePart.Length >= 2)
            {
                if (int.TryParse(valuePart[1], out var ipAsInt))
                {
                    // Zero means no address and is rejected before conversion.
                    if(ipAsInt == 0)
                        return false;

                    ipAsString = NetworkHelper.IntToIPStr(ipAsInt);
                    if (ipRegex.IsMatch(ipAsString))
                    {
                        return true;
                    }
                    // A converted string that fails ipRegex is logged and reported as false,
                    // though ipAsString still holds that string.
                    _logger.LogError("Cannot parse ip out of <" + urlPart + ">");
                }
            }
        }
        catch (Exception e)
        {
            // Any exception from splitting or conversion is logged and ends in false.
            _logger.LogError(e, "Cannot parse ip out of <" + urlPart + ">");
        }

        return false;
    }
}

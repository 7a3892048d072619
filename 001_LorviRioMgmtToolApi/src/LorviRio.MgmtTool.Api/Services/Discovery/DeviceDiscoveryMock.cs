/*
 * Serves a fixed set of ten fake devices in place of real network discovery. The constructor reads
 * all device types through a unit of work and builds the list once, linking each fake to the type
 * that matches its code. Each DiscoverDevices call first swaps the cached devices for fresh
 * copies. Then, on even UTC minutes, it bumps the first device's firmware version and returns
 * every device, while on odd minutes it returns only the first. The other interface members throw
 * NotSupportedException, do nothing or yield a null device.
 */
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using LorviRio.MgmtTool.Api.Interfaces;
using LorviRio.MgmtTool.Dal;
using LorviRio.MgmtTool.Dal.Models;
using LorviRio.MgmtTool.Shared.Configuration;
using DateTime = System.DateTime;

namespace LorviRio.MgmtTool.Api.Services.Discovery;

public class DeviceDiscoveryMock : MtBaseService, IDeviceDiscovery
{
    private readonly IUnitOfWork _unitOfWork;

    private readonly List<Device> deviceCache = new();

    private readonly List<DeviceType> types = new();

    public DeviceDiscoveryMock(ILogger<DeviceDiscoveryMock> logger, IServiceScopeFactory scopeFactory) : base(logger)
    {
        // The unit of work comes from a scope created here because InitMockList needs it during
        // construction.
        var scope = scopeFactory.CreateScope();
        _unitOfWork = scope.ServiceProvider.GetRequiredService<IUnitOfWork>();

        InitMockList();
    }

    private void RefreshMocks()
    {
        // Builds new Device instances holding only the listed properties, so lists returned by
        // earlier calls share no objects with the cache; Id and LastSignOfLive are not copied.
        var copiedDevices = new List<Device>();
        foreach (var device in deviceCache)
        {
            var copy = new Device
            {
                Address = device.Address,
                DeviceType = device.DeviceType,
                DeviceTypeId = device.DeviceTypeId,
                SerialNumber = device.SerialNumber,
                FWVersion = device.FWVersion,
                VZConnected = device.VZConnected,
                PresentationMode = device.PresentationMode,
                EthernetMode = device.EthernetMode,
                Description = device.Description,
                MirroringOn = device.MirroringOn,
                UseSSL = device.UseSSL
            };
            copiedDevices.Add(copy);
        }

        deviceCache.Clear();
        deviceCache.AddRange(copiedDevices);
    }

    private void InitMockList()
    {
        var typeRepo = _unitOfWork.GetRepository<DeviceType>();
        // GetAll(true) is materialized into the types list, which the four lookups below search by
        // their Type code.
        types.AddRange(typeRepo.GetAll(true).ToList());

        var CBC = types.FirstOrDefault(dev => dev.Type == "CBC");
        var CB1 = types.FirstOrDefault(dev => dev.Type == "CB1");
        var CBP = types.FirstOrDefault(dev => dev.Type == "CBP");
        var VZ3 = types.FirstOrDefault(dev => dev.Type == "VZ3");

        var list = new List<Device>()
        {
        
            new Device(){ FWVersion = "1.28j", DeviceType = CB1, SerialNumber = "7", Description= "Morty", Address = "10.10.12.6"},
            new Device(){ FWVersion = "1.18j", DeviceType = CBC, SerialNumber = "1078959", Description= "Cynap-Core-o21-HG", Address = "10.10.12.19"},
            new Device(){ FWVersion = "3.99m", DeviceType = CB1, SerialNumber = "1061216", Description= "Keks", Address = "10.10.12.4"},
            new Device(){ FWVersion = "1.00a", DeviceType = CB1, SerialNumber = "1063062", Description = "Cynap-o21-HG", Address = "10.10.12.21"},
            new Device(){ FWVersion = "1.29k", DeviceType = CBP, SerialNumber = "1089588", Description= "Cynap-Pure-01089588", Address = "10.10.12.41"},
            new Device(){ FWVersion = "1.28j", DeviceType = CB1 , SerialNumber = "1065862", Description = "Mauzi", Address = "10.10.12.5"},
            new Device(){ FWVersion = "1.00b", DeviceType = CBP, SerialNumber = "1089585", Description = "Cynap-Pure-o21-HG", Address = "10.10.12.43"},
            new Device(){ FWVersion = "3.99x", DeviceType = CBP, SerialNumber = "01089587", Description = "Cynap-Pure-bla", Address = "10.10.12.8"},
            new Device(){ FWVersion = "1.23a", DeviceType = VZ3, SerialNumber = "02014325", Description = "Visualizer 1", Address = "10.10.12.9", EthernetMode = 12},
            new Device(){ FWVersion = "1.23a", DeviceType = VZ3, SerialNumber = "58472658", Description = "Visualizer 2", Address = "10.10.12.56", EthernetMode = 0x02}
        };

        // Copies each type's Id into the foreign key; if one of the four codes is missing from the
        // repository, FirstOrDefault gave null and this line throws.
        list.ForEach(x => x.DeviceTypeId = x.DeviceType.Id);

        deviceCache.AddRange(list);
    }

    public List<Device> DiscoverDevices(bool useMulticast)
    {
        RefreshMocks();

        // Every call made during an even UTC minute bumps the first cached device's version once,
        // and the new value survives later refreshes.
        if (DateTime.UtcNow.Minute % 2 == 0)
        {
            // Matches one digit, a dot, two digits and a lowercase letter anywhere in the string,
            // so 1.28j gives the groups 1, 28 and j.
            var regex = new Regex(@"(\d)(\.)(\d\d)([a-z])");
            var origVersion = deviceCache[0].FWVersion;
            var match = regex.Match(deviceCache[0].FWVersion);
            if (match.Success)
            {
                char c = match.Groups[4].ToString()[0];
                int numberNeedingNull = int.Parse(match.Groups[3].ToString());
                int mainVersionNumber = int.Parse(match.Groups[1].ToString());
                // Carry works like an odometer: 1.28j becomes 1.28k, 1.28z becomes 1.29a, and
                // 1.99z becomes 2.00a.
                if (c < 'z')
                {
                    c++;
                }
                else if (numberNeedingNull < 99)
                {
                    numberNeedingNull++;
                    c = 'a';
                }
                else
                {
                    mainVersionNumber++;
                    numberNeedingNull = 0;
                    c = 'a';
                }

                // D2 keeps the middle part at two digits, so 0 prints as 00.
                deviceCache[0].FWVersion = $"{mainVersionNumber}.{numberNeedingNull:D2}{c}";
            }
            else
            {
                // Versions without the letter form have their last dot-separated part incremented,
                // so 1.2.3 becomes 1.2.4; a non-numeric last part makes int.Parse throw.
                var origFwSplit = origVersion.Split('.');
                var lastOne = int.Parse(origFwSplit.Last());
                origFwSplit[origFwSplit.Length - 1] = (lastOne + 1).ToString();
                deviceCache[0].FWVersion = string.Join('.', origFwSplit);
            }
        }


        // The UTC minute is read again here; on even minutes every device is stamped as alive, and
        // a new list holding the cached devices is returned.
        if (DateTime.UtcNow.Minute % 2 == 0)
        {
            deviceCache.ForEach(x => x.LastSignOfLive = DateTime.UtcNow);
            return deviceCache.ToList();
        }

        // On odd minutes only the first device is reported, so the other nine look absent to the
        // caller.
        var ret = deviceCache.First();
        ret.LastSignOfLive = DateTime.UtcNow;
        return new List<Device>() {ret};
    }

    public void Trigger(DateTime triggerTime, DeviceDiscoveryOptions options)
    {
        throw new NotSupportedException();
    }

    public List<Device> GetDevices(DateTime lastDiscoveryTime)
    {
        throw new NotSupportedException();
    }

    public void Init(List<Device> knownDevices)
    {
    }

    /// <summary>
    /// Manual discovery always completes with a null device.
    /// </summary>
    public Task<Device> DiscoverManually(string ip2discover)
    {
        return Task.FromResult((Device)null);
    }
}

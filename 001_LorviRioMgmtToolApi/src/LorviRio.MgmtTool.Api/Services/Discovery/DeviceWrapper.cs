/*
 * Tracks one discovered device together with every address it has answered from and when each
 * address was last seen. Update runs under a lock on the address list. It decides whether a reply
 * is pinned to the address already in use, then replaces the stored Device with the incoming one
 * and records the time.
 */
namespace LorviRio.MgmtTool.Api.Services.Discovery
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using LorviRio.MgmtTool.Dal.Models;

    [DebuggerDisplay("{Method, nq}, {Device, nq}, {LastSignOfLife, nq}")]
    public class DeviceWrapper
    {
        private readonly List<IPWrapper> _listOfIps = new List<IPWrapper>();

        public DeviceWrapper(Device device)
        {
            Device = device;
        }
        
        /// <summary>
        /// Returns the entry for ip, adding one stamped with the current time if it is new, so the
        /// list never holds duplicates.
        /// </summary>
        private IPWrapper AssertIpExists(string ip)
        {
            var mainIpWrapper = _listOfIps.FirstOrDefault(x => x.IP == ip); 
            if (mainIpWrapper == null)
            {
                mainIpWrapper = new IPWrapper(ip, DateTime.UtcNow);
                _listOfIps.Add(mainIpWrapper);
            }

            return mainIpWrapper;
        }

        public void Update(Device dev, DiscoveryMethod method, int pollCycleMs)
        {
            lock (_listOfIps)
            {
                var now = DateTime.UtcNow;
                var currentWrapper = AssertIpExists(Device.Address);
                var incomingWrapper = AssertIpExists(dev.Address);
                // Measured from the last time the current address was seen; a current address
                // added just now gives about zero.
                var diff = now - currentWrapper.DateTime;

                // With pollCycleMs 10000 the window is 15 s: if the current address was seen
                // within it, the incoming device is given that address. Otherwise the previous
                // Device, which is replaced at the end of this method, gets the most recently
                // stamped address, and dev keeps its own.
                if (diff < TimeSpan.FromMilliseconds(pollCycleMs * 1.5))
                {
                    //Device.Address stays the same!
                    //Keep the current IP assigned if the current date is from less than 1.5*Polling time
                    dev.Address = Device.Address;
                }
                else if(_listOfIps.Count >=1 )
                {
                    //Is an older date then the last one -> change the IP to the new one
                    Device.Address = _listOfIps.OrderByDescending(x => x.DateTime).FirstOrDefault()?.IP;
                }

                // The preview timestamp lands on the previous Device before dev replaces it. Only
                // the incoming address's entry is restamped, so the current address ages unless
                // replies keep coming from it.
                Device.LastSignOfLivePreview = incomingWrapper.DateTime = LastSignOfLife = now;
                Method = method;
                Device = dev;
            }
        }

        public Device Device { get; set; }

        public DateTime LastSignOfLife { get; set; }

        public DiscoveryMethod Method { get; set; }
    }
    
    
    /// <summary>
    /// Pairs an address with the last time it was seen; only the time can change after
    /// construction.
    /// </summary>
    public class IPWrapper
    {
        public IPWrapper(string ip, DateTime dateTime)
        {
            IP = ip;
            DateTime = dateTime;
        }

        public string IP { get; private set; }

        public DateTime DateTime { get; set; }
    }
}

/*
 * Carries one device change: the mutation code and the device after it, with the earlier device
 * state filled in only by the three-argument constructor.
 */
using LorviRio.MgmtTool.Dal.Enums;
using LorviRio.MgmtTool.Dal.Models;

namespace LorviRio.MgmtTool.Api.Models
{
    public class DeviceChangedModel
    {
        public DeviceChangedModel(DeviceMutationCode action, Device device)
        {
            MutationCode = action;
            Device = device;
        }

        /// <summary>
        /// Chains to the two-argument constructor, then keeps the prior state.
        /// </summary>
        public DeviceChangedModel(DeviceMutationCode action, Device device, Device oldDevice) : this(action, device)
        {
            OldDevice = oldDevice;
        }

        public Device Device { get; set; }
        public Device OldDevice { get; set; }
        public DeviceMutationCode MutationCode { get; set; }
    }
}

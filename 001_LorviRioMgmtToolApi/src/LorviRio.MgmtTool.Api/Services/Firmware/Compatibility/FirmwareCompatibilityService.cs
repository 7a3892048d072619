/*
 * Answers the same compatibility question for metadata entries (FWFileMeta) and stored files
 * (FWFile) with one shared rule. GetCompatibleDeviceTypes turns a file into the matching device
 * types from IDeviceTypeService.
 */
using LorviRio.MgmtTool.Api.Helpers;
using LorviRio.MgmtTool.Api.Interfaces;
using LorviRio.MgmtTool.Api.Models;
using LorviRio.MgmtTool.Dal.Models;

namespace LorviRio.MgmtTool.Api.Services.Firmware.Compatibility
{
    /// <summary>
    /// Decides which devices a firmware file fits: a wgz file by FWType, a raucb bundle by the device model
    /// (only on devices that support raucb updates)
    /// </summary>
    public class FirmwareCompatibilityService
    {
        private readonly IDeviceTypeService _deviceTypeService;

        public FirmwareCompatibilityService(IDeviceTypeService deviceTypeService)
        {
            _deviceTypeService = deviceTypeService;
        }

        /// <summary>
        /// A device without a DeviceType never matches a wgz file, because the null FWType compares
        /// unequal to any FWType.
        /// </summary>
        public bool IsCompatible(FWFileMeta file, Device device)
            => file.IsRaucb ? IsRaucbCompatible(file.Compatibles, device) : file.FWType == device.DeviceType?.FWType;

        public bool IsCompatible(FWFile file, Device device)
            => file.IsRaucb ? IsRaucbCompatible(file.Models, device) : file.FWType == device.DeviceType?.FWType;

        /// <summary>
        /// The model is lowercased before the lookup. An empty model, or failing either raucb
        /// support check, rejects the device.
        /// </summary>
        private static bool IsRaucbCompatible(List<string> models, Device device)
            => !string.IsNullOrEmpty(device.Model) && device.IsRaucSupported && FWHelper.IsRaucSupported(device)
               && (models?.Contains(device.Model.ToLowerInvariant()) ?? false);

        public List<DeviceType> GetCompatibleDeviceTypes(FWFile file)
        {
            var deviceTypes = _deviceTypeService.GetAll();
            if (!file.IsRaucb)
                return [.. deviceTypes.Where(x => x.FWType == file.FWType)];

            // Files flagged for PF4 or PF5 match by those device-type flags alone, and their
            // Models are ignored.
            if (file.IsPF4Supported || file.IsPF5Supported)
                return [.. deviceTypes.Where(x => (file.IsPF4Supported && x.IsPF4) || (file.IsPF5Supported && x.IsPF5))];

            // Otherwise the part of each model before the first hyphen names the type. For
            // example, model "cb-x2" gives "cb", which matches a device type "CB".
            var typeStrings = file.Models.Select(x => x.Split("-")[0].ToLowerInvariant()).Distinct().ToList();
            return [.. deviceTypes.Where(x => typeStrings.Contains(x.Type.ToLowerInvariant()))];
        }
    }
}

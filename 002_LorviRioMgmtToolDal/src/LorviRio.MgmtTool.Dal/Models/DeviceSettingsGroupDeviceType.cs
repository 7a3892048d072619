using System.ComponentModel.DataAnnotations;
using System.Linq;
using LorviRio.MgmtTool.Dal.Enums;
using LorviRio.MgmtTool.Shared.Helpers.Extensions;

namespace LorviRio.MgmtTool.Dal.Models
{
    /// <summary>
    /// Limits under which a settings group applies to a device type. An empty or null limit is not
    /// checked.
    /// </summary>
    public class DeviceSettingsGroupDeviceType
    {
        internal static char MODEL_SEP = ',';

        public int GroupId { get; set; }
        public DeviceSettingsGroup Group { get; set; }

        public int TypeId { get; set; }
        public DeviceType Type { get; set; }

        /// <summary>
        /// FW Version is mandatory as a MgmtTool connection is only possible after a certain version.
        /// </summary>
        [MaxLength(16)]
        public string RequiredFWVersion { get; set; }

        /// <summary>
        /// FW Version when the settings group support gets removed.
        /// </summary>
        [MaxLength(16)]
        public string ObsoleteSinceFWVersion { get; set; }

        /// <summary>
        /// Some rallaren features are only supported by a specific feature pack.
        /// </summary>
        public CBFeaturePack RequiredFeaturePack { get; set; }

        /// <summary>
        /// FW Version for the required feature pack. E.g before FWx2, feature packs are simulated and therefore not reported.
        /// </summary>
        [MaxLength(16)]
        public string FeaturePackRequiredSinceFWVersion { get; set; }

        /// <summary>
        /// FW Version for the required feature pack, when the feature gets removed.
        /// </summary>
        [MaxLength(16)]
        public string FeaturePackObsoletSinceFWVersion { get; set; }

        /// <summary>
        /// Some settings groups are only supported for a small group of models. Comma separated list.
        /// </summary>
        [MaxLength(512)]
        public string RequiredModels { get; set; }

        /// <summary>
        /// The firmware and model limits can only reject. The feature-pack checks after them can
        /// only accept.
        /// </summary>
        public bool IsSupported(string fw, CBFeaturePack cBFeaturePack, string model)
        {
            if (!string.IsNullOrEmpty(RequiredFWVersion) && fw.IsLessThan(RequiredFWVersion)) return false;

            if (!string.IsNullOrEmpty(ObsoleteSinceFWVersion) && fw.IsGreaterEqualThan(ObsoleteSinceFWVersion)) return false;

            if (!IsSupportedByModel(model)) return false;

            // no feature pack required -> is supported
            if (RequiredFeaturePack == CBFeaturePack.None) return true;

            // Every flag of RequiredFeaturePack must be set in cBFeaturePack, not just one of
            // them.
            if (cBFeaturePack.HasFlag(RequiredFeaturePack)) return true;

            // because firmware x2, simulates all feature packs
            if (!string.IsNullOrEmpty(FeaturePackRequiredSinceFWVersion) && fw.IsLessThan(FeaturePackRequiredSinceFWVersion)) return true;

            // From this firmware on, the pack is no longer needed, so a missing pack does not
            // reject.
            if (!string.IsNullOrEmpty(FeaturePackObsoletSinceFWVersion) && fw.IsGreaterEqualThan(FeaturePackObsoletSinceFWVersion)) return true;

            return false;
        }

        internal bool IsSupportedByModel(string model)
        {
            if (string.IsNullOrEmpty(RequiredModels)) return true;

            // Entries are compared whole, case-insensitively and untrimmed: "A, B" matches "A" and
            // " B", never "B". A null model matches nothing.
            return RequiredModels.Split(MODEL_SEP)
                .Any(x => x.Equals(model, System.StringComparison.InvariantCultureIgnoreCase));
        }
    }
}

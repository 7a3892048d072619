/*
 * Runtime state of a device that is not stored: liveness timestamps, firmware availability, power
 * and HDMI flags, and connection state. Each setter stores only a real change and ORs a flag into
 * a private mutation code, either UpdatedTransientProperty or InternalOnly depending on the
 * property. The public MutationCode combines that code with the one from CurrentStates, and
 * ResetMutation clears both. CurrentStates must therefore be assigned before either is read or
 * reset. Clone makes a deep copy through a JSON round trip.
 */
using Newtonsoft.Json;
using System;
using LorviRio.MgmtTool.Dal.Enums;
using LorviRio.MgmtTool.Dal.Shared.Enums;
using LorviRio.MgmtTool.Shared.Helpers;

namespace LorviRio.MgmtTool.Dal.Models.Unmapped
{
    public class DeviceTransient
    {
        /// <summary>
        /// Mutation of a device signals what part of a device model may have been changed, this invokes other operations in the chain
        /// </summary>
        DeviceMutationCode _mutationCode;

        /// <summary>
        /// Doesn't get persisted, but will be used for the mutation when sending the device-object to subscribers.
        /// </summary>
        [JsonIgnore]
        public DeviceMutationCode MutationCode => _mutationCode | CurrentStates.MutationCode;
        /// <summary>
        /// Clears this object's own flags, then those of CurrentStates and its current action. It
        /// throws a NullReferenceException if CurrentStates was never assigned.
        /// </summary>
        public void ResetMutation()
        {
            _mutationCode = DeviceMutationCode.None;

            CurrentStates.ResetMutation();
        }

        /// <summary>
        /// Defines the connection state of a device (hardware or simulation)
        /// </summary>
        ConnectionInfo _currentStates;
        /// <summary>
        /// Compared by reference: only replacing the ConnectionInfo object raises
        /// UpdatedTransientProperty here. Changes made inside the same object show up only through
        /// the combined MutationCode.
        /// </summary>
        public ConnectionInfo CurrentStates
        {
            get => _currentStates;
            set
            {
                if (_currentStates != value)
                {
                    _currentStates = value;
                    _mutationCode |= DeviceMutationCode.UpdatedTransientProperty;
                }
            }
        }

        /// <summary>
        /// Liveness timestamps raise only InternalOnly, never UpdatedTransientProperty.
        /// </summary>
        private DateTime? _lastSignOfLive;
        public DateTime? LastSignOfLive
        {
            get => _lastSignOfLive;
            set
            {
                if (_lastSignOfLive != value)
                {
                    _lastSignOfLive = value;
                    _mutationCode |= DeviceMutationCode.InternalOnly;
                }
            }
        }

        private DateTime? _lastSignOfLivePreview;

        /// <summary>
        /// Last sign of life from preview connection (IMAGE_LIST_ENTRY). This is used to determine if the device is online and should be displayed in the UI.
        /// </summary>
        public DateTime? LastSignOfLivePreview
        {
            get => _lastSignOfLivePreview;
            set
            {
                if (_lastSignOfLivePreview != value)
                {
                    _lastSignOfLivePreview = value;
                    _mutationCode |= DeviceMutationCode.InternalOnly;
                }
            }
        }

        VersionActuality _fwActuality;
        public VersionActuality FWActuality
        {
            get => _fwActuality;
            set
            {
                if (_fwActuality != value)
                {
                    _fwActuality = value;
                    _mutationCode |= DeviceMutationCode.UpdatedTransientProperty;
                }
            }
        }

        /// <summary>
        /// Starts as an empty array rather than null, so the first assignment is compared against
        /// an actual sequence.
        /// </summary>
        FwVersion[] _availableFWVersions = new FwVersion[0];
        public FwVersion[] AvailableFWVersions
        {
            get => _availableFWVersions;
            set
            {
                // A new array is stored and flagged only when SequenceHelper.EqualsAll reports
                // that it differs from the current one. FwVersion equality compares both Version
                // and CurrentVersion.
                if (!SequenceHelper.EqualsAll(_availableFWVersions, value))
                {
                    _availableFWVersions = value;
                    _mutationCode |= DeviceMutationCode.UpdatedTransientProperty;
                }
            }
        }

        string _fwVersionLatest;
        public string FwVersionLatest
        {
            get => _fwVersionLatest;
            set
            {
                if (_fwVersionLatest != value)
                {
                    _fwVersionLatest = value;
                    _mutationCode |= DeviceMutationCode.UpdatedTransientProperty;
                }
            }
        }

        DeviceActionRequirement _actionRequirement;
        public DeviceActionRequirement ActionRequirement
        {
            get => _actionRequirement;
            set
            {
                if (_actionRequirement != value)
                {
                    _actionRequirement = value;
                    _mutationCode |= DeviceMutationCode.UpdatedTransientProperty;
                }
            }
        }

        /// <summary>
        /// Power saving raises InternalOnly, while the HDMI flag below raises
        /// UpdatedTransientProperty.
        /// </summary>
        bool _isPowerSavingEnabled;
        public bool IsPowerSavingEnabled
        {
            get => _isPowerSavingEnabled;
            set
            {
                if (_isPowerSavingEnabled != value)
                {
                    _isPowerSavingEnabled = value;
                    _mutationCode |= DeviceMutationCode.InternalOnly;
                }
            }
        }

        bool _isHdmiAutoOff;
        public bool IsHdmiAutoOff
        {
            get => _isHdmiAutoOff;
            set
            {
                if (_isHdmiAutoOff != value)
                {
                    _isHdmiAutoOff = value;
                    _mutationCode |= DeviceMutationCode.UpdatedTransientProperty;
                }
            }
        }

        /// <summary>
        /// Both registration timestamps raise only InternalOnly.
        /// </summary>
        DateTime? _registeredAtTransient;
        public DateTime? RegisteredAtTransient
        {
            get => _registeredAtTransient;
            set
            {
                if (_registeredAtTransient != value)
                {
                    _registeredAtTransient = value;
                    _mutationCode |= DeviceMutationCode.InternalOnly;
                }
            }
        }

        DateTime? _registeredAt;
        public DateTime? RegisteredAt
        {
            get => _registeredAt;
            set
            {
                if (_registeredAt != value)
                {
                    _registeredAt = value;
                    _mutationCode |= DeviceMutationCode.InternalOnly;
                }
            }
        }

        /// <summary>
        /// This connection state and the boolean below are tracked separately and flagged
        /// separately; setting one does not update the other.
        /// </summary>
        ConnectionState _vzConnectionState;
        public ConnectionState VZConnectionState
        {
            get => _vzConnectionState;
            set
            {
                if (_vzConnectionState != value)
                {
                    _vzConnectionState = value;
                    _mutationCode |= DeviceMutationCode.UpdatedTransientProperty;
                }
            }
        }

        bool _isConnectedVZ;
        public bool IsConnectedVZ
        {
            get => _isConnectedVZ;
            set
            {
                if (_isConnectedVZ != value)
                {
                    _isConnectedVZ = value;
                    _mutationCode |= DeviceMutationCode.UpdatedTransientProperty;
                }
            }
        }

        /// <summary>
        /// The private mutation code is not serialised. In the copy it is rebuilt by the setters
        /// Newtonsoft calls during deserialisation, so it flags every property whose value differs
        /// from its initial value. Because ConnectionInfo.Device is excluded from JSON, the copy's
        /// CurrentStates has no Device, and its ConnectionInfo and ActionInfo are new objects
        /// rather than shared ones.
        /// </summary>
        public DeviceTransient Clone()
        {
            return JsonConvert.DeserializeObject<DeviceTransient>(JsonConvert.SerializeObject(this));
        }
    }
}

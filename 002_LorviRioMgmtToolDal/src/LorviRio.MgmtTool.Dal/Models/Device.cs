/*
 * Device entity that records which of its stored properties changed since the last reset. Each
 * setter of a mapped property compares the new value with its backing field and, on a real change,
 * ORs DeviceMutationCode.Update into _deviceMutation. Runtime-only state lives in a
 * DeviceTransient object created in the constructor, and the NotMapped properties forward to it so
 * EF Core does not store it. MutationCode merges both change sets and ResetMutation clears both.
 * DeepClone uses that reset after a JSON round trip, so the copy starts unchanged. A Guid
 * concurrency token guards saves, and the IsPF/IsVZ/IsCB helpers read the loaded DeviceType.
 */
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Diagnostics;
using System.Text.Json;
using LorviRio.MgmtTool.Dal.Enums;
using LorviRio.MgmtTool.Dal.Interfaces;
using LorviRio.MgmtTool.Dal.Models.Unmapped;
using LorviRio.MgmtTool.Dal.Shared;
using LorviRio.MgmtTool.Dal.Shared.Enums;

namespace LorviRio.MgmtTool.Dal.Models
{
    [DebuggerDisplay("{Address, nq}, {DeviceId, nq}, {FWVersion, nq}, {DeviceType}")]
    public class Device : BaseModel<Device>, ILogicKey
    {
        public const string DEFAULT_PW = "Password";

        /// <summary>
        /// Change flags for the stored properties. The field starts at None and is cleared only by
        /// ResetMutation, so a setter that later restores an earlier value still leaves Update set.
        /// </summary>
        DeviceMutationCode _deviceMutation = DeviceMutationCode.None;

        string _serialNumber;
        string _fwVersion;
        string _buildNumber;
        int _deviceTypeId;
        string _address;
        int _vzConnected;
        int _presentationMode;
        int _ethernetMode;
        string _description;
        bool _mirroringOn;
        bool _useSSL;
        string _password;
        string _mac1;
        string _mac2;
        string _macWlan;
        string _ipLan1;
        string _ipLan2;
        string _ipWlan;
        string _model;
        bool _isRaucSupported;
        bool _isMgmtHubDevice;


        [JsonIgnore]
        [NotMapped]
        public DeviceMutationCode MutationCode { get => _deviceMutation | DevTransient.MutationCode; }
        [JsonIgnore]
        [NotMapped]
        public DeviceTransient DevTransient { get; set; }

        public Device()
        {
                // The ConnectionInfo points back to this device, so CurrentStates and every
                // forwarding property work right after construction. This includes objects built
                // by EF Core or by JSON deserialization through this constructor.
                DevTransient = new DeviceTransient() { CurrentStates = new ConnectionInfo() { Device = this } };
        }

        #region Mutations

        public void ResetMutation()
        {
            this._deviceMutation = DeviceMutationCode.None;
            // The null-conditional call lets the reset still run when DevTransient has been set to
            // null.
            DevTransient?.ResetMutation();
        }

        #region "Persistent properties"

        public string SerialNumber
        {
            get { return _serialNumber; }
            set
            {
                // String comparison is ordinal value equality, so changing null to an empty string
                // counts as a change and sets Update.
                if (value != _serialNumber)
                {
                    _serialNumber = value;
                    _deviceMutation |= DeviceMutationCode.Update;
                }
            }
        }

        public string FWVersion
        {
            get => _fwVersion;
            set
            {
                // Strips one leading "v" or "V" before comparing and storing. For example, "v1.2"
                // and "1.2" both store "1.2", so assigning the prefixed form of the current value
                // does not flag an update. Null and empty values pass through unchanged.
                var cleanedValue = string.IsNullOrEmpty(value) ? value : (value.StartsWith("v") || value.StartsWith("V")) ? value[1..] : value;
                if (cleanedValue != _fwVersion)
                {
                    _fwVersion = cleanedValue;
                    _deviceMutation |= DeviceMutationCode.Update;
                }
            }
        }

        public string BuildNumber
        {
            get { return _buildNumber; }
            set
            {
                if (value != _buildNumber)
                {
                    _buildNumber = value;
                    _deviceMutation |= DeviceMutationCode.Update;
                }
            }
        }

        public int DeviceTypeId
        {
            get { return _deviceTypeId; }
            set
            {
                if (value != _deviceTypeId)
                {
                    _deviceTypeId = value;
                    _deviceMutation |= DeviceMutationCode.Update;
                }
            }
        }
        /// <summary>
        /// The navigation itself is not tracked; only a change of DeviceTypeId sets the Update
        /// flag.
        /// </summary>
        public virtual DeviceType DeviceType { get; set; }


        /// <summary>
        /// Tells EF Core which field backs Address. When EF Core writes the field directly while
        /// loading, the setter is bypassed and no Update flag is raised.
        /// </summary>
        [Microsoft.EntityFrameworkCore.BackingField(nameof(_address))]
        public string Address
        {
            get { return _address; }
            set { if (value != _address) { _address = value; _deviceMutation |= DeviceMutationCode.Update; } }
        }

        public int VZConnected
        {
            get { return _vzConnected; }
            set
            {
                if (value != _vzConnected)
                {
                    _vzConnected = value;
                    _deviceMutation |= DeviceMutationCode.Update;
                }
            }
        }

        [NotMapped]
        public ConnectionState VZConnectionState
        {
            // Kept only in DevTransient, so the value is neither stored in the database nor
            // flagged in _deviceMutation.
            get { return DevTransient.VZConnectionState; }
            set { DevTransient.VZConnectionState = value; }
        }

        [NotMapped]
        public bool IsConnectedVZ
        {
            get { return DevTransient.IsConnectedVZ; }
            set { DevTransient.IsConnectedVZ = value; }
        }

        public int PresentationMode
        {
            get { return _presentationMode; }
            set
            {
                if (value != _presentationMode)
                {
                    _presentationMode = value;
                    _deviceMutation |= DeviceMutationCode.Update;
                }
            }
        }
        public int EthernetMode
        {
            get { return _ethernetMode; }
            set { if (value != _ethernetMode) { _ethernetMode = value; _deviceMutation |= DeviceMutationCode.Update; } }
        }
        public string Description
        {
            get { return _description; }
            set { if (value != _description) { _description = value; _deviceMutation |= DeviceMutationCode.Update; } }
        }

        public bool MirroringOn
        {
            get { return _mirroringOn; }
            set
            {
                if (value != _mirroringOn)
                {
                    _mirroringOn = value;
                    _deviceMutation |= DeviceMutationCode.Update;
                }
            }
        }

        public bool UseSSL
        {
            get { return _useSSL; }
            set { if (value != _useSSL) { _useSSL = value; _deviceMutation |= DeviceMutationCode.Update; } }
        }

        public string Password
        {
            get { return _password; }
            set { if (value != _password) { _password = value; _deviceMutation |= DeviceMutationCode.Update; } }
        }

        public string Mac1
        {
            get { return _mac1; }
            set { if (value != _mac1) { _mac1 = value; _deviceMutation |= DeviceMutationCode.Update; } }
        }

        public string Mac2
        {
            get { return _mac2; }
            set { if (value != _mac2) { _mac2 = value; _deviceMutation |= DeviceMutationCode.Update; } }
        }

        public string MacWlan
        {
            get { return _macWlan; }
            set { if (value != _macWlan) { _macWlan = value; _deviceMutation |= DeviceMutationCode.Update; } }
        }

        public string IpLan1
        {
            get { return _ipLan1; }
            set { if (value != _ipLan1) { _ipLan1 = value; _deviceMutation |= DeviceMutationCode.Update; } }
        }

        public string IpLan2
        {
            get { return _ipLan2; }
            set { if (value != _ipLan2) { _ipLan2 = value; _deviceMutation |= DeviceMutationCode.Update; } }
        }

        public string IpWlan
        {
            get { return _ipWlan; }
            set { if (value != _ipWlan) { _ipWlan = value; _deviceMutation |= DeviceMutationCode.Update; } }
        }

        /// <summary>
        /// Plain auto-property with no comparison, so changing it never sets the Update flag.
        /// </summary>
        public string Content
        {
            get;
            set;
        }

        /// <summary>
        /// The 32-character limit comes from the data annotation that EF Core uses for the column
        /// size. The setter itself does not enforce it.
        /// </summary>
        [MaxLength(32)]
        public string Model
        {
            get { return _model; }
            set
            {
                if (value != _model)
                {
                    _model = value;
                    _deviceMutation |= DeviceMutationCode.Update;
                }
            }
        }


        public bool IsRaucSupported
        {
            get { return _isRaucSupported; }
            set
            {
                if (value != _isRaucSupported)
                {
                    _isRaucSupported = value;
                    _deviceMutation |= DeviceMutationCode.Update;
                }
            }
        }

        #endregion
        #region "Transient properties"
        [NotMapped]
        public ConnectionInfo CurrentStates { get => DevTransient.CurrentStates; }


        [NotMapped]
        public DateTime? LastSignOfLive { get => DevTransient.LastSignOfLive; set => DevTransient.LastSignOfLive = value; }

        [NotMapped]
        public DateTime? LastSignOfLivePreview { get => DevTransient.LastSignOfLivePreview; set => DevTransient.LastSignOfLivePreview = value; }

        [NotMapped]
        public VersionActuality FWActuality { get => DevTransient.FWActuality; set => DevTransient.FWActuality = value; }

        [NotMapped]
        public FwVersion[] AvailableFWVersions { get => DevTransient.AvailableFWVersions; set => DevTransient.AvailableFWVersions = value; }


        [NotMapped]
        public string FwVersionLatest { get => DevTransient.FwVersionLatest; set => DevTransient.FwVersionLatest = value; }


        [NotMapped]
        public DeviceActionRequirement ActionRequirement { get => DevTransient.ActionRequirement; set => DevTransient.ActionRequirement = value; }


        [NotMapped]
        public bool IsPowerSavingEnabled { get => DevTransient.IsPowerSavingEnabled; set => DevTransient.IsPowerSavingEnabled = value; }

        [NotMapped]
        public string IpAddress
        {
            // Returns the first non-null of IpLan1, IpLan2, Address and IpWlan, or string.Empty
            // when all are null. An empty string counts as a value: if IpLan1 is "", the result is
            // "" even when IpLan2 is set.
            get => IpLan1 ?? IpLan2 ?? Address ?? IpWlan ?? string.Empty;
        }

        [NotMapped]
        public bool IsHdmiAutoOff
        {
            get
            {
                return DevTransient.IsHdmiAutoOff;
            }
            set
            {
                DevTransient.IsHdmiAutoOff = value;
            }
        }



        #endregion "Transient properties"

        #endregion

        public const string LOG_FORMAT_SERIAL = "/S={serial}";
        public const string LOG_FORMAT_IP = "/IP={address}";

        public virtual DeviceMeta DeviceMeta { get; set; }
        /// <summary>
        /// Never null: a missing serial number gives an empty string, which is also what Key
        /// returns.
        /// </summary>
        public string DeviceId { get => SerialNumber ?? ""; }

        // implements ILogicKey
        public string Key { get => DeviceId; }

        /// <summary>
        /// Tracked like the other stored properties: only a real change sets Update.
        /// </summary>
        public bool IsMgmtHubDevice { get => _isMgmtHubDevice; set { if (value != _isMgmtHubDevice) { _isMgmtHubDevice = value; _deviceMutation |= DeviceMutationCode.Update; } } }

        /// <summary>
        /// Each type check returns false while DeviceType is null or not loaded, whatever
        /// DeviceTypeId holds. IsVZ1 and IsVZ2 reach the same result by comparing a null with the
        /// enum value.
        /// </summary>
        public bool IsPF1 { get { return this.DeviceType != null && this.DeviceType.IsPF1; } }
        public bool IsPF4 { get { return this.DeviceType != null && this.DeviceType.IsPF4; } }
        public bool IsPF5 { get { return this.DeviceType != null && this.DeviceType.IsPF5; } }
        public bool IsVZ1 { get { return this.DeviceType?.RallaRenVersion == RallaRenVersion.VZ1; } }
        public bool IsVZ2 { get { return this.DeviceType?.RallaRenVersion == RallaRenVersion.VZ2; } }
        public bool IsPF4OrPF5 { get { return this.DeviceType != null && (this.DeviceType.IsPF4 || this.DeviceType.IsPF5); } }
        public bool IsCB { get { return this.DeviceType != null && this.DeviceType.IsCB; } }
        /// <summary>
        /// Exact, case-sensitive comparison of the type code with "CVB".
        /// </summary>
        public bool IsVideobar { get { return this.DeviceType != null && this.DeviceType.Type == "CVB"; } }


        [NotMapped]
        public DateTime? RegisteredAt { get => DevTransient.RegisteredAt; set => DevTransient.RegisteredAt = value; }


        [NotMapped]
        public string LOG_FORMAT { get => "/S={serial}/IP={address}/Name={description}"; }

        public Device DeepClone()
        {
            // Copies through a Newtonsoft.Json round trip. MutationCode and DevTransient are
            // JsonIgnore, so the clone gets its own fresh DeviceTransient from the constructor.
            // Serialized public values, including the NotMapped ones with setters, are written
            // back through the setters, which marks changes. ResetMutation then clears those flags
            // so the clone starts unchanged.
            var clone = JsonConvert.DeserializeObject<Device>(JsonConvert.SerializeObject(this));
            clone.ResetMutation();
            return clone;
        }

        /// <summary>
        /// EF Core adds the original value of this token to the conditions of updates and deletes.
        /// A save throws DbUpdateConcurrencyException when the stored token no longer matches.
        /// </summary>
        [ConcurrencyCheck]
        public Guid ConcurrencyToken { get; set; }

        [Flags]
        public enum CloneOptions
        {
            None = 0,
            PreserveDeviceType = 1,
        }
    }
}

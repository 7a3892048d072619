/*
 * Tracks a device's connection state, operating state and current action, and records which of
 * them changed as flag bits. Setters add a flag only when the new value differs, and the current
 * action adds its own flags. Callers read MutationCode, act on it, then call ResetMutation to
 * start a fresh round.
 */
using Newtonsoft.Json;
using System;
using LorviRio.MgmtTool.Dal.Enums;

namespace LorviRio.MgmtTool.Dal.Models.Unmapped
{
    public class ConnectionInfo : ICloneable
    {
        /// <summary>
        /// Skipped in JSON output.
        /// </summary>
        [JsonIgnore]
        public Device Device { get; set; }

        private ConnectionState _ConnectionState;
        public ConnectionState ConnectionState
        {
            get => _ConnectionState;
            set
            {
                if (_ConnectionState != value)
                {
                    _ConnectionState = value;
                    _mutationCode |= DeviceMutationCode.ConnectionState;
                }
            }
        }
       
        OperatingState _OperatingState;
        public OperatingState OperatingState
        {
            get => _OperatingState;
            set
            {
                if (_OperatingState != value)
                {
                    _OperatingState = value;
                    _mutationCode |= DeviceMutationCode.OperatingState;
                }
            }
        }

        ActionInfo _CurrentAction;
        public ActionInfo CurrentAction
        {
            get => _CurrentAction;
            set
            {
                if (_CurrentAction != value)
                {
                    _CurrentAction = value;
                    _mutationCode |= DeviceMutationCode.OperatingState;
                }
            }
        }

        DeviceMutationCode _mutationCode;

        [JsonIgnore]
        public DeviceMutationCode MutationCode => _mutationCode | (CurrentAction?.MutationCode ?? DeviceMutationCode.None);
        public void ResetMutation()
        {
            _mutationCode = DeviceMutationCode.None;

            CurrentAction?.ResetMutation();
        }

        public ConnectionInfo()
        {
            // Goes through the setter, so a flag is set only if None differs from the field's
            // default value.
            OperatingState = OperatingState.None;
        }
        public object Clone()
        {
            // The copy is shallow: Device and CurrentAction are shared with the original, and the
            // pending mutation flags are copied too.
            return this.MemberwiseClone();
        }
    }
}

/*
 * In-memory connection and operating state of a device. Each setter acts only on a real change and
 * then ORs a flag into MutationCode, so flags from several changes build up until ResetMutation
 * clears them together with those of the current action. Clone is shallow: the copy shares the
 * same Device and ActionInfo objects.
 */
using Newtonsoft.Json;
using System;
using LorviRio.MgmtTool.Dal.Enums;

namespace LorviRio.MgmtTool.Dal.Models.Unmapped
{
    public class ConnectionInfo : ICloneable
    {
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
                    MutationCode |= DeviceMutationCode.ConnectionState;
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
                    MutationCode |= DeviceMutationCode.OperatingState;
                }
            }
        }

        ActionInfo _CurrentAction;
        public ActionInfo CurrentAction
        {
            get => _CurrentAction;
            set
            {
                // Compared by reference, so swapping in a different ActionInfo object is flagged
                // even if its progress is the same. Progress changes inside the same object are
                // tracked only by that object's own MutationCode.
                if (_CurrentAction != value)
                {
                    _CurrentAction = value;
                    MutationCode |= DeviceMutationCode.OperatingState;
                }
            }
        }

        [JsonIgnore]
        public DeviceMutationCode MutationCode { get; private set; }
        /// <summary>
        /// Clears this object's flags and then those of the current action, if one is set.
        /// </summary>
        public void ResetMutation()
        {
            MutationCode = DeviceMutationCode.None;

            CurrentAction?.ResetMutation();
        }

        public ConnectionInfo()
        {
            OperatingState = OperatingState.None;
        }
        public object Clone()
        {
            return this.MemberwiseClone();
        }
    }
}

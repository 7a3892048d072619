/*
 * In-memory progress of a device's current action. Setting Progress to a different value marks the
 * object with the OperatingState code, which stays set until ResetMutation clears it. MutationCode
 * is left out of JSON.
 */
using Newtonsoft.Json;
using LorviRio.MgmtTool.Dal.Enums;

namespace LorviRio.MgmtTool.Dal.Models.Unmapped
{
    public class ActionInfo
    {
        private int _Progress;

        [JsonIgnore]
        public DeviceMutationCode MutationCode { get; private set; }
        public void ResetMutation()
        {
            MutationCode = DeviceMutationCode.None;
                   
        }

        public int Progress
        {
            get => _Progress;
            set
            {
                if (_Progress != value)
                {
                    _Progress = value;
                    MutationCode = DeviceMutationCode.OperatingState;
                }
            }
        }                   
    }
}

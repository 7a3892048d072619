/*
 * Holds a visualizer's state, mode and switches; the constructor allocates an 8-byte RCFeatures
 * array and a 4-byte Address array, so both start non-null and zero-filled.
 */
namespace LorviRio.MgmtTool.Shared.RallaRen
{
    public class CBVisualizerState
    {
        public CBVZState State { get; set; }
        public CBVZMode Mode { get; set; }
        public byte[] RCFeatures { get; set; }
        public byte[] Address { get; set; }
        public bool Power { get; set; }
        public bool AutoFocus { get; set; }
        public bool Freeze { get; set; }

        public CBVisualizerState()
        {
            RCFeatures = new byte[8];
            Address = new byte[4];
        }
    }
}

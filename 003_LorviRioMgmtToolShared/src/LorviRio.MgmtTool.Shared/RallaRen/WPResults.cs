/*
 * Result holders for device calls: a CommResults code with a typed result and the device's
 * RallaRenErrors reply, plus an extra value in the two-type form, or the whole reply command.
 */
using System.Text.Json.Serialization;

namespace LorviRio.MgmtTool.Shared.RallaRen
{
    public class WPResult<R>
    {
        public CommResults CommResult { get; set; }
        public R Result { get; set; }
        public RallaRenErrors Reply { get; set; }
    }

    public class WPResult<R, V> : WPResult<R>
    {
        public V ExtraResult { get; set; }
    }

    public class WPResultRallaRen
    {
        public CommResults CommResult { get; set; }
        public RallaRenCommand Reply { get; set; }
    }
}

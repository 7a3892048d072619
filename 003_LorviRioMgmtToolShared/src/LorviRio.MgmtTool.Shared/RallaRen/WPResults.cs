using System.Text.Json.Serialization;

namespace LorviRio.MgmtTool.Shared.RallaRen
{
    public class WPResult<R>
    {
        public CommResults CommResult { get; set; }
        public R Result { get; set; }
    }

    public class WPResultRallaRen
    {
        public CommResults CommResult { get; set; }
        public RallaRenCommand Reply { get; set; }
    }
}

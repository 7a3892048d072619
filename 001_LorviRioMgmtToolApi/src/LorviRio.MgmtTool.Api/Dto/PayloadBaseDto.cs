/*
 * Base device-action body: the target device ids, plus an event-log text that stays empty unless a
 * subclass overrides it.
 */
using LorviRio.MgmtTool.Api.Interfaces;

namespace LorviRio.MgmtTool.Api.Dto
{
    public class PayloadBaseDto : IActionPayload
    {
        public List<string> DeviceIds { get; set; }

        public virtual string GetEventLogInfo()
        {
            return string.Empty;
        }
    }
}

/*
 * Wake-on-LAN action body with a flag that says whether to wait for the online state.
 */
namespace LorviRio.MgmtTool.Api.Dto
{
    public class WakeOnLanActionPayloadDto : PayloadBaseDto
    {
        public bool WaitForOnline { get; set; }
    }
}

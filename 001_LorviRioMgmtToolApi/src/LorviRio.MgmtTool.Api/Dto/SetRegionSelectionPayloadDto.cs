/*
 * Region action body whose event-log text is the country code, or empty if the code is null.
 */
namespace LorviRio.MgmtTool.Api.Dto
{
    public class SetRegionSelectionPayloadDto : PayloadBaseDto
    {
        public string CountryCode { get; set; }

        public override string GetEventLogInfo()
        {
            return CountryCode ?? "";
        }
    }
}

/*
 * Replacement-request action body: source and target serial numbers, an error description, contact
 * and company details, a country and a redirect origin. It does not override the event-log text,
 * so that text stays empty.
 */
namespace LorviRio.MgmtTool.Api.Dto
{
    public class ReplaceDeviceRequestActionPayloadDto : PayloadBaseDto
    {
        public string SerialNumberSource { get; set; }

        public string SerialNumberTarget { get; set; }

        public string ErrorDescription { get; set; }

        public string ContactFirstName { get; set; }

        public string ContactLastName { get; set; }

        public string ContactEmail { get; set; }

        public string ContactPhone { get; set; }

        public string Company { get; set; }

        public string Country { get; set; }

        public string RedirectOrigin { get; set; }
    }
}

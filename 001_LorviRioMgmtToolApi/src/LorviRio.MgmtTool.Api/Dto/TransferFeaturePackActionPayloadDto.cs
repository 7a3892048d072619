/*
 * Feature-pack transfer entry; the controller reads its body as an array of these.
 */
namespace LorviRio.MgmtTool.Api.Dto
{
    public class TransferFeaturePackActionPayloadDto : PayloadBaseDto
    {
        public string FeaturePackKey { get; set; }

        public string WarrantyPackKey { get; set; }
    }
}

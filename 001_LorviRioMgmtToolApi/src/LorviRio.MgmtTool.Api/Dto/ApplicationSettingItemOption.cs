/*
 * Pairs an integer key with the text shown for it.
 */
namespace LorviRio.MgmtTool.Api.Dto
{
    public class ApplicationSettingItemOptionDto
    {
        public int Key { get; set; }

        public string DisplayText { get; set; }
    }
}

/*
 * Stored settings template for one device type and firmware version. It points at a file path and
 * optionally at a separate row holding the content.
 */
namespace LorviRio.MgmtTool.Dal.Models
{
    public class SettingsTemplate : BaseModel<SettingsTemplate>
    {
        public string Name { get; set; }
        public int DeviceTypeId { get; set; }
        public string FWVersion { get; set; }
        public string FilePath { get; set; }

        public virtual DeviceType DeviceType { get; set; }



        /// <summary>
        /// Old templates do not have content
        /// </summary>
        public virtual SettingsTemplateContent Content { get; set; }
    }
}

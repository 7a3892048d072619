/*
 * Bundles a settings template with a raw byte payload; the constructor sets both, and both stay
 * publicly writable.
 */
using LorviRio.MgmtTool.Dal.Models;

namespace LorviRio.MgmtTool.Api.Models
{
    public class DeviceSettingsWrapper
    {
        public byte[] Content { get; set; }

        public SettingsTemplate Template { get; set; }

        public DeviceSettingsWrapper(SettingsTemplate template, byte[] content)
        {
            Template = template;
            Content = content;
        }
    }
}

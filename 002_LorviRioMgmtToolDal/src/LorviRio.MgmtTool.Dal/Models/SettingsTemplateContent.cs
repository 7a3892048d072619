/*
 * Raw byte content of a settings template, stored in its own table and keyed by Id.
 */
using System.ComponentModel.DataAnnotations;

namespace LorviRio.MgmtTool.Dal.Models
{
    public class SettingsTemplateContent
    {
        [Key]
        public int Id { get; set; }
        public byte[] Content { get; set; }
    }
}

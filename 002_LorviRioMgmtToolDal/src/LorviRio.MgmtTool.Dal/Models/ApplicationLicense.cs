/*
 * Stored license record holding a key, its data and a signature, plus the Id and timestamps from
 * BaseModel.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace LorviRio.MgmtTool.Dal.Models
{
    public class ApplicationLicense : BaseModel<ApplicationLicense>
    {
        public string Key { get; set; }
        public string Data { get; set; }
        public string Signature { get; set; }
    }
}

/*
 * Join entity linking an admin message to a tag through both foreign keys and their navigation
 * properties.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace LorviRio.MgmtTool.Dal.Models
{
    public class AdminMessageTag
    {
        public int AdminMessageId { get; set; }
        public virtual AdminMessage AdminMessage { get; set; }

        public int TagId { get; set; }
        public virtual Tag Tag { get; set; }
    }
}

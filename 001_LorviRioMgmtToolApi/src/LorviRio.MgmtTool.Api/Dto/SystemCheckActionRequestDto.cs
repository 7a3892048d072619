/*
 * Request that names the system-check action to run.
 */
using LorviRio.MgmtTool.Shared.Enums;

namespace LorviRio.MgmtTool.Api.Dto
{
    public class SystemCheckActionRequestDto
    {
        public SystemCheckAction Action { get; set; }
    }
}

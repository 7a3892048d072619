/*
 * Request body that carries a list of device ids for a feature-pack query.
 */
using System.Collections.Generic;

namespace LorviRio.MgmtTool.Api.Dto
{
    public class FeaturePackRequestDto
    {
        public List<string> DeviceIds { get; set; }
    }
}

/*
 * Reports download state and a progress number for one device serial.
 */
using LorviRio.MgmtTool.Shared.RallaRen;

namespace LorviRio.MgmtTool.Api.Services.ActionProcessing.FwUpdate.Models
{
	public class FwDownloadProgressEvent
	{
		public string Serial { get; set; }
		public CBFWWebUpdateState State { get; set; }
		public int Progress { get; set; }

	}
}

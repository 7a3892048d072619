/*
 * Reports firmware programming state and a progress number for one device serial.
 */
namespace LorviRio.MgmtTool.Api.Services.ActionProcessing.FwUpdate.Models
{
	public class FwProgrammingEvent
	{
		public string Serial { get; set; }
		public FWUpdateState State { get; set; }
		public int Progress { get; set; }
	}
}

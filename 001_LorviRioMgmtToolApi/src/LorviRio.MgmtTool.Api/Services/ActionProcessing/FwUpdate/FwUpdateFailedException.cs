/*
 * Signals that a firmware update failed, carrying only a message.
 */
using System;

namespace LorviRio.MgmtTool.Api.Services.ActionProcessing.FwUpdate
{
	public class FwUpdateFailedException : Exception
	{
		public FwUpdateFailedException(string message) : base(message)
		{

		}

	}
}

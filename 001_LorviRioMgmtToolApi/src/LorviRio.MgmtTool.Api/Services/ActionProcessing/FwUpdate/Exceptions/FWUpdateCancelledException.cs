/*
 * Cancels a firmware update for one serial with an API response code; handlers that catch
 * OperationCanceledException catch it too.
 */
using System;
using LorviRio.MgmtTool.Api.Enums;

namespace LorviRio.MgmtTool.Api.Services.ActionProcessing.FwUpdate.Exceptions
{
	public class FWUpdateCancelledException : OperationCanceledException
	{
		public ApiResponseCode ResponseCode { get; private set; }

		public FWUpdateCancelledException(string serial, ApiResponseCode code) : base($"Downloading for Serial '{serial}' with timeout")
		{
			ResponseCode = code;
		}
	}
}

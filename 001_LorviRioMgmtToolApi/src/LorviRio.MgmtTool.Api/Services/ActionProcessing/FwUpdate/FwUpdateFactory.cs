/*
 * Picks the firmware update implementation for a device type. The matching class is resolved from
 * the service provider, so each updater comes with its dependencies injected.
 */
using System;
using Microsoft.Extensions.DependencyInjection;
using LorviRio.MgmtTool.Api.Exceptions;
using LorviRio.MgmtTool.Dal.Models;

namespace LorviRio.MgmtTool.Api.Services.ActionProcessing.FwUpdate
{
	public class FwUpdateFactory : IFwUpdateFactory
	{
		private readonly IServiceProvider _serviceProvider;

		public FwUpdateFactory(
				IServiceProvider serviceProvider
			)
		{
			_serviceProvider = serviceProvider;
		}

		public FWUpdateBase Create(DeviceType deviceType)
		{
			if (deviceType == null)
				throw new ArgumentNullException($"{nameof(DeviceType)} is null");

			// Flags are tested in this order, so a type with several flags set gets the first
			// match.
			if (deviceType.IsCB)
				return _serviceProvider.GetRequiredService<CBUpdate>();

			if (deviceType.IsPF1)
				return _serviceProvider.GetRequiredService<VZUpdate>();

			if (deviceType.IsPF4 || deviceType.IsPF5)
				return _serviceProvider.GetRequiredService<VZ2Update>();

			// Types with none of the four flags set end here.
			throw new UnknownDeviceTypeException($"Unknown deviceType '{deviceType.Type}' has no FW Update implementation");
		}

	}
}

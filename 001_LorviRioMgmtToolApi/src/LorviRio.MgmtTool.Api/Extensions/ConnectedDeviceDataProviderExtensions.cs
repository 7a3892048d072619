using System;
using Microsoft.Extensions.DependencyInjection;
using LorviRio.MgmtTool.Api.Interfaces;
using LorviRio.MgmtTool.Api.Services.ConnectedDevice;
using LorviRio.MgmtTool.Dal.Enums;

namespace LorviRio.MgmtTool.Api.Extensions
{
    public static class ConnectedDeviceDataProviderExtensions
    {
        /// <summary>
        /// Registers the readers of devices connected to a CB, resolved by the hardware platform of the connected device
        /// </summary>
        public static void AddConnectedDeviceDataProviders(this IServiceCollection services)
        {
            services.AddSingleton<VZConnectedDeviceDataProvider>();
            services.AddSingleton<VZ2ConnectedDeviceDataProvider>();
            services.AddSingleton<Func<HardwarePlatform, IConnectedDeviceDataProvider>>(provider => platform => platform switch
            {
                HardwarePlatform.PF1 => provider.GetRequiredService<VZConnectedDeviceDataProvider>(),
                _ => provider.GetRequiredService<VZ2ConnectedDeviceDataProvider>(),
            });
        }
    }
}

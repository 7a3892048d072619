/*
 * Filters a device type's capability flags against process-wide settings. Init stores a bit mask
 * and a feature-pack switch in static fields, and FilterCapability applies them to each value.
 * Init has to run first: until it does, the mask is still 0, so every capability bit is cleared.
 */
using Microsoft.Extensions.Options;
using System;
using LorviRio.MgmtTool.Dal.Enums;
using LorviRio.MgmtTool.Dal.Models;
using LorviRio.MgmtTool.Shared.Configuration;
using LorviRio.MgmtTool.Shared.Helpers;
using LorviRio.MgmtTool.Shared.Helpers.Extensions;

namespace LorviRio.MgmtTool.Api.Helpers
{
    public static class DtoHelper
    {
        private static uint capabilityMask;
        private static bool CBPFPActivation;
        public static void Init(DeviceManagementConfig deviceMgntOptions, FeaturePackConfig featurePackConfig)
        {
            capabilityMask = UInt32.MaxValue;

            if (!deviceMgntOptions.WakeOnLanActive)
            {
                capabilityMask &= ~0x00100000u;
            }

            CBPFPActivation = featurePackConfig.CBPFPActivation;
        }

        public static DeviceTypeCapability FilterCapability(DeviceTypeCapability capability, DeviceType deviceType)
        {
            var ret = (DeviceTypeCapability)((uint)capability & capabilityMask);
            var typeName = deviceType?.Type;

            if (CBPFPActivation)
            {
                // A null device type gives a null name, so no feature-pack flag is added; a CPR
                // type only qualifies in the Development environment.
                if(typeName == "CBP" || (typeName == "CPR" && EnvironmentHelper.Environment == "Development"))
                {
                    ret |= DeviceTypeCapability.FeaturePackHandling;
                }
            }
            return ret;
        }
    }

}

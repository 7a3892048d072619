/*
 * Decodes the first 17 bytes of a device payload into a visualizer state, reporting short input or
 * unknown state or mode bytes as result codes.
 */
using System;
using LorviRio.MgmtTool.Shared.RallaRen;

namespace LorviRio.MgmtTool.Api.Services.RallaRenCommunicator
{
    public static class CommandParserExtensions
    {
        public static CommResults TryParseVisualizerState(this byte[] payload, out CBVisualizerState result)
        {
            // On failure the caller still gets this object, possibly partly filled.
            result = new CBVisualizerState();

            // Bytes 0 to 16 are read below.
            if (payload.Length < 17)
            {
                return CommResults.CB_INVALID_DATA_DEV;
            }

            if (Enum.IsDefined(typeof(CBVZState), payload[0]))
            {
                result.State = (CBVZState)payload[0];
            }
            else
            {
                return CommResults.CB_INVALID_DATA_INV;
            }

            if (Enum.IsDefined(typeof(CBVZMode), payload[1]))
            {
                result.Mode = (CBVZMode)payload[1];
            }
            else
            {
                return CommResults.CB_INVALID_DATA_INV;
            }

            // Copy lengths come from result's own arrays; RCFeatures is read from offset 2 and
            // Address from offset 10, ahead of the flag bytes at 14.
            Array.Copy(payload, 2, result.RCFeatures, 0, result.RCFeatures.Length);
            Array.Copy(payload, 10, result.Address, 0, result.Address.Length);

            // Only exactly 1 means true; 2 gives false.
            result.Power = (payload[14] == 1);
            result.AutoFocus = (payload[15] == 1);
            result.Freeze = (payload[16] == 1);

            return CommResults.CB_OK;
        }
    }
}

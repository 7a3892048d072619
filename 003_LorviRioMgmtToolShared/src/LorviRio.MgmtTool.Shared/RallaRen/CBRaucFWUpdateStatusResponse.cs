/*
 * Decodes a firmware update status reply laid out as a source status byte, a version length byte
 * N, N bytes of UTF-8 version text, an update state byte and a progress byte. TryParse returns
 * false with a null result when the input is null or too short for that layout.
 */
using System.Text;
using LorviRio.MgmtTool.Shared.Helpers;

namespace LorviRio.MgmtTool.Shared.RallaRen
{
    public class CBRaucFWUpdateStatusResponse
    {
        public CBRaucFWSourceStatus SourceStatus { get; set; }
        public string Version { get; set; }
        public CBRaucFWUpdateState UpdateStatus { get; set; }
        public int Progress { get; set; }

        public static bool TryParse(byte[] input, out CBRaucFWUpdateStatusResponse response)
        {
            response = null;

            if (input == null || input.Length < 4) // Minimum size: SourceStatus + VersionLength + UpdateStatus + Progress
            {
                return false;
            }

            response = new CBRaucFWUpdateStatusResponse();
            response.SourceStatus = (CBRaucFWSourceStatus)input[0];
            int versionLength = input[1];

            // For N = 5 at least 9 bytes are needed; bytes beyond index 3 + N are ignored.
            if (input.Length < 4 + versionLength)
            {
                response = null;
                return false;
            }

            response.Version = Encoding.UTF8.GetString(input, 2, versionLength);
            response.UpdateStatus = (CBRaucFWUpdateState)input[2 + versionLength];
            response.Progress = input[3 + versionLength];

            return true;
        }
    }
}

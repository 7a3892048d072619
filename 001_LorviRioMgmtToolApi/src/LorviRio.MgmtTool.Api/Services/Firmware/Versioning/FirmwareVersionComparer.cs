using LorviRio.MgmtTool.Dal.Shared.Enums;
using LorviRio.MgmtTool.Shared.Helpers.Extensions;

namespace LorviRio.MgmtTool.Api.Services.Firmware.Versioning
{
    /// <summary>
    /// Orders firmware versions by number, then by build stamp where both have one (digits only, so "2024-01-01T12:00" = "202401011200"); null is the lowest
    /// </summary>
    public class FirmwareVersionComparer : IComparer<FirmwareVersion>
    {
        public static FirmwareVersionComparer Instance { get; } = new();

        public int Compare(FirmwareVersion x, FirmwareVersion y)
        {
            if (x == null || y == null)
                return (x == null ? 0 : 1) - (y == null ? 0 : 1);

            var rs = x.Number.CompareVersion(y.Number);
            if (rs != 0 || x.Build == null || y.Build == null)
                return rs;

            return Digits(x.Build).CompareVersion(Digits(y.Build));
        }

        private static string Digits(string build) => new(build.Where(char.IsDigit).ToArray());

        /// <summary>
        /// Behind, Current or Ahead of <paramref name="current"/> compared to <paramref name="latest"/>; Unknown if one is missing
        /// </summary>
        public static VersionActuality CompareActuality(FirmwareVersion current, FirmwareVersion latest)
        {
            if (current == null || latest == null)
                return VersionActuality.Unknown;

            return (VersionActuality)Math.Sign(Instance.Compare(current, latest));
        }
    }
}

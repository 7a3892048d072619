/*
 * Settings bag for standby, screen-off, screensaver and autostart behaviour; a new instance starts
 * with delays of 15, 15 and 10, an empty screensaver URL and every switch off.
 */
namespace LorviRio.MgmtTool.Shared.RallaRen
{
    public class CBScreensaverSettings
    {
        public bool Standby { get; set; }
        public int StandbyDelay { get; set; } = 15;
        public bool ScreenOff { get; set; }
        public int ScreenOffDelay { get; set; } = 15;
        public bool Screensaver { get; set; }
        public string ScreensaverURL { get; set; } = string.Empty;
        public bool Autostart { get; set; }
        public int AutostartDelay { get; set; } = 10;
        public bool KeepFiles { get; set; }
    }
}

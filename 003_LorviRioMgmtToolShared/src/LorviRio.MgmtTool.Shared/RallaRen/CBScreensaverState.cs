/*
 * Byte-backed screensaver states; the names from ScreensaverIdle to Timeout only alias values 0 to
 * 3 and add none.
 */
namespace LorviRio.MgmtTool.Shared.RallaRen;

public enum CBScreensaverState : byte
{
    Off=0,
    Standby=1,
    ScreenOff=2,
    Screensaver=3,
    ScreensaverIdle=Off,
    End=Standby,
    TimeoutScreenSaver=Standby,
    HideScreen=ScreenOff,
    On=Screensaver,
    Timeout=Screensaver,
    PchpCattive=4,
    unknown=0xFF
}

namespace LorviRio.MgmtTool.Shared.RallaRen;

public enum CBScreensaverState : byte
{
    Off=0,
    Standby=1,
    ScreenOff=2,
    Screensaver=3
}

namespace LorviRio.MgmtTool.Shared.RallaRen
{
    /// <summary>
    /// Login levels of the VZ2 login
    /// </summary>
    public enum PLevel : byte
    {
        passwLogin = (byte)VZ2LoginLevel.Admin
    }
}

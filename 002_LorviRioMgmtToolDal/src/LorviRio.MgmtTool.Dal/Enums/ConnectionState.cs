namespace LorviRio.MgmtTool.Dal.Enums;

/// <summary>
/// State of a SX80 or Givlite connection
/// </summary>
public enum ConnectionState
{
    /// <summary>
    /// Connection was established at some point and is now closed
    /// </summary>
    Offline,

    /// <summary>
    /// Connection has been established
    /// </summary>
    Online,

    // names used by the services (same values)
    Connected = Online,
    Established = Online,
    Available = Online,
    On = Online,
    /// <summary>
    /// Offline is 0, so a default ConnectionState reads as Offline and as all of its aliases.
    /// </summary>
    Disconnected = Offline,
    OFFLINE = Offline,
    Unavailable = Offline,
    Off = Offline,
}

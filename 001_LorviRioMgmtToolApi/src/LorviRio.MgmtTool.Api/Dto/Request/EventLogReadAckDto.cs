using System.Text.Json.Serialization;


namespace LorviRio.MgmtTool.Api.Dto.Request;


/// <summary>
/// The EventLogReadAckDto class represents a data transfer object used for reading and
/// acknowledging event logs.
/// </summary>
public class EventLogReadAckDto
{
    /// <summary>
    /// The ids of the event logs that are affected.
    /// </summary>
    public int[] Ids { get; set; }

    /// <summary>
    /// Indicates whether the event log entries should be read and acknowledged or resetted.
    /// </summary>
    public bool ReadAcknowledge { get; set; }
}

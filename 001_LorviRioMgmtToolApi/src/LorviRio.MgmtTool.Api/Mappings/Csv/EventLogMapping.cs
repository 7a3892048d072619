/*
 * Flattens each event-log device entry into one CSV row. The first six columns come from the
 * parent event log, so they repeat on every device row of that log.
 */
using CsvHelper.Configuration;
using LorviRio.MgmtTool.Dal.Models;

namespace LorviRio.MgmtTool.Api.Mappings.Csv;

/// <summary>
/// CSV export of the event-log: one line per device
/// </summary>
public sealed class EventLogMapping : ClassMap<EventLogDevice>
{
    public EventLogMapping()
    {
        Map(m => m.EventLog.ExecutionDate).Name("ExecutionDate");
        Map(m => m.EventLog.UserAction).Name("UserAction");
        Map(m => m.EventLog.Trigger).Name("Trigger");
        Map(m => m.EventLog.TriggerInfo).Name("TriggerInfo");
        Map(m => m.EventLog.UserName).Name("UserName");
        Map(m => m.EventLog.CorrelationId).Name("CorrelationId");
        Map(m => m.SerialNumber).Name("SerialNumber");
        // The header is spelled IPAddress here, unlike IpAddress in the device export.
        Map(m => m.IpAddress).Name("IPAddress");
        Map(m => m.Description).Name("Description");
        Map(m => m.FWVersion).Name("FWVersion");
        Map(m => m.State).Name("State");
        Map(m => m.ErrorMessage).Name("ErrorMessage");
    }
}

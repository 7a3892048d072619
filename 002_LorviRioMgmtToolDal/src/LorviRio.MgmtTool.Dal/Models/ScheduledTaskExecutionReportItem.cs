/*
 * One device's outcome within an execution report: the result code and message, the device's
 * description, address and firmware, and when it ran. Success is true only for the Triggered and
 * TriggeredAlthoughPresenting results.
 */
using System;
using LorviRio.MgmtTool.Dal.Enums;

namespace LorviRio.MgmtTool.Dal.Models
{
    public class ScheduledTaskExecutionReportItem
    {
        public ScheduledTaskExecutionReportItem()
        {
        }

        public TaskExecutionResult Result { get; set; }

        public string ResultMessage { get; set; }

        public string DeviceDescription { get; set; }

        public string IpAddress { get; set; }

        public string FWVersion { get; set; }

        public string DeviceId { get; set; }

        public DateTime ExecutionTime { get; set; }

        public bool Success => Result == TaskExecutionResult.Triggered || Result == TaskExecutionResult.TriggeredAlthoughPresenting;
    }
}

/*
 * Report of one scheduled-task run and its per-device items. The report holds the task id,
 * success, preview and incremental-items flags, and a run time. Each item holds a result with its
 * message, a device description, an IP address, a firmware version, a device id, a time and a
 * success flag.
 */
using LorviRio.MgmtTool.Dal.Enums;

namespace LorviRio.MgmtTool.Api.Dto
{
    public class ScheduledTaskExecutionReportDto
    {
        public int ScheduledTaskId { get; set; }

        public bool Success { get; set; }

        public bool Preview { get; set; }

        public DateTime ExecutionTime { get; set; }

        public bool IncrementalItems { get; set; }

        public ScheduledTaskExecutionReportItemDto[] Items { get; set; }
    }

    public class ScheduledTaskExecutionReportItemDto
    {
        public TaskExecutionResult Result { get; set; }

        public string ResultMessage { get; set; }

        public string DeviceDescription { get; set; }

        public string IpAddress { get; set; }

        public string FWVersion { get; set; }

        public string DeviceId { get; set; }

        public DateTime ExecutionTime { get; set; }

        public bool Success { get; set; }
    }
}

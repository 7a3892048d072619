/*
 * Scheduled task as exchanged with clients: its action, an interval or cron string, an optional
 * execution date, a tenant, tags and an execution report. It may reference a settings template by
 * id and name. It carries a password, with flags for a client password reset and for whether a
 * password is set.
 */
using LorviRio.MgmtTool.Dal.Enums;

namespace LorviRio.MgmtTool.Api.Dto
{
    public class ScheduledTaskDto
    {
        public int Id { get; set; }

        public TaskAction Action { get; set; }

        public TaskInterval Interval { get; set; }

        public string CronInterval { get; set; }

        public DateTime? ExecutionDate { get; set; }

        public bool ForceExecution { get; set; }

        public int TenantId { get; set; }

        public TagDto[] Tags { get; set; }

        public ScheduledTaskExecutionReportDto ExecutionReport { get; set; }

        public int? SettingsTemplateId { get; set; }

        public string SettingsTemplateName { get; set; }

        public string Password { get; set; }

        public bool IsClientPasswordReset { get; set; }

        public bool IsPasswordSet { get; set; }
    }
}

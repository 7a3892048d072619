using System;
using System.Threading.Tasks;
using LorviRio.MgmtTool.Dal.Enums;

namespace LorviRio.MgmtTool.Api.Interfaces
{
    /// <summary>
    /// Holds the schedule and payload of one scheduled task. CancellationToken holds the
    /// CancellationTokenSource itself, so the owner of the runner can cancel it, and it is
    /// disposable. Per Stop's comment, a stopped runner is not started again during the runtime.
    /// </summary>
    public interface ITaskRunner
    {
        /// <summary>
        /// the Id of the Scheduled Task
        /// </summary>
        public int ScheduledTaskId { get; set; }
        /// <summary>
        /// The Id of he Tagsto apply the filter
        /// </summary>
        public int[] TagIds { get; set; }

        /// <summary>
        /// The TenantId for the task
        /// </summary>
        public int? TenantId { get; set; }
        /// <summary>
        /// A cron expression to define the interval to run the task
        /// </summary>
        public string CronInterval { get; set; }
        /// <summary>
        /// Defines the execution date. Ignored if cron interval is set
        /// </summary>
        public DateTime? ExecutionDate { get; set; }

        /// <summary>
        /// Run the task immediately ?
        /// </summary>
        public bool ForceExecution { get; set; }
        /// <summary>
        /// A Jsob Serialozed payload
        /// </summary>
        public string Payload { get; set; }

        /// <summary>
        /// TaskInterval comes from the Dal enums and is kept apart from CronInterval and
        /// ExecutionDate.
        /// </summary>
        public TaskInterval Interval { get; set; }

        public string Password { get; set; }

        /// <summary>
        /// A cancellation Token to set when the runner is stopped;
        /// </summary>
        public CancellationTokenSource CancellationToken { get; set; }

        /// <summary>
        /// Defines when the Task should be executed and launches it in the right time
        /// </summary>
        /// <returns></returns>
        Task ScheduleExecution();
        /// <summary>
        /// creates a DB entry that can be displayed in the reports section
        /// </summary>
        /// <returns></returns>
        Task CreateExecutionReportPreview();

        /// <summary>
        /// Runs the Tasks
        /// </summary>
        /// <param name="manualExecution"></param>
        /// <returns></returns>
        Task Run(bool manualExecution = false);

        /// <summary>
        /// Stops the Task Executor. It will not be activated again during the strutime 
        /// </summary>
        void Stop();
    }

}

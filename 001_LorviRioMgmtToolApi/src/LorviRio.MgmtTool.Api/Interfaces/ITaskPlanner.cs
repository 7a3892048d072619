using LorviRio.MgmtTool.Api;

namespace LorviRio.MgmtTool.Api.Interfaces
{
    /// <summary>
    /// Keeps one task runner per task id. GetTaskRunner has a nullable return, so it may give null
    /// for an id that has no runner.
    /// </summary>
    public interface ITaskPlanner
    {
        /// <summary>
        /// Initializes the Task Planner
        /// </summary>
        /// <returns></returns>
        Task Init();

        /// <summary>
        /// Creates or updates a <see cref="ITaskRunner"/> to run the given task as defined by the interval. If the Interval is not reached yet the Task Runner will run when the interval is reached.
        /// </summary>
        /// <param name="taskId">The id of the task</param>
        /// <param name="startImmediate">Set to false to prevent immediate task startup. It will then run when the next scheduled interval is reached</param>
        /// <returns></returns>
        Task AddOrUpdateTask(long taskId, bool startImmediate = true);

        /// <summary>
        /// Removes the Task Runner of the given task
        /// </summary>
        void RemoveTask(long taskId);

        /// <summary>
        /// Returns the instance of the TaskRunner itself (mainly for testing)
        /// </summary>
        /// <param name="taskId"></param>
        /// <returns></returns>
        ITaskRunner? GetTaskRunner(long taskId);

        /// <summary>
        /// Starts the Task Planner
        /// </summary>
        void Start();

        /// <summary>
        /// Stops the Task Planer
        /// </summary>
        void Stop();
    }

}

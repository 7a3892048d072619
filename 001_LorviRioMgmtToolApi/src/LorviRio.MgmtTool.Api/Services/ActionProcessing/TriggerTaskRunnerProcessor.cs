/*
 * Runs a task chosen by ID from the task planner on request, instead of acting on devices. It
 * returns one result with no device attached: success if the run finishes, failure if it throws.
 * If the ID matches no task, it returns an empty list.
 */
using LorviRio.MgmtTool.Api.Dto;
using LorviRio.MgmtTool.Api.Interfaces;
using LorviRio.MgmtTool.Api.Interfaces.ActionProcessing;
using LorviRio.MgmtTool.Api.Services.ActionProcessing.Models;
using LorviRio.MgmtTool.Shared.Configuration;
using Microsoft.Extensions.Options;
using LorviRio.MgmtTool.Api.Services.RallaRenCommunicator.RallaRen;
using LorviRio.MgmtTool.Dal.Models;

namespace LorviRio.MgmtTool.Api.Services.ActionProcessing
{
    public class TriggerTaskRunnerProcessor : ActionProcessorBase, ITriggerTaskRunnerProcessor
    {
        #region Fields and Properties
        /// <summary>
        /// Looks up the task runner named by TaskId in the payload.
        /// </summary>
        private readonly ITaskPlanner _taskPlanner;
        #endregion

        #region Contructor
        public TriggerTaskRunnerProcessor(ILogger<TriggerTaskRunnerProcessor> logger,
                                                            IDeviceService deviceService,
                                                             Commands cmds,
                                                             IOptions<DeviceManagementConfig> options,
                                                             ITaskPlanner taskPlanner) :
                                                                   base(logger, deviceService, cmds, options)
        {
            _taskPlanner = taskPlanner;
        }
        #endregion

        #region Protected Methods
        /// <summary>
        /// Device selection from the base class is not used here. Only TaskId in the payload
        /// matters.
        /// </summary>
        protected override async Task<List<ProcessorResult>> Start()
        {
            List<ProcessorResult> results = new ();
            var payload = GetPayload<TriggerTaskActionPayloadDto>();
            var task = _taskPlanner.GetTaskRunner(payload.TaskId);
            // A null runner leaves the list empty, so callers get zero results instead of a
            // failure.
            if (task != null) 
            {
                try
                {
                    await task.Run(true);
                    // Created without a device ID, because the result belongs to the whole task
                    // and not to a device.
                    results.Add(ProcessorResult.Succeded());
                }
                catch (Exception ex)
                {
                    // The exception is logged, but the failed result carries no details of it.
                    results.Add(ProcessorResult.Failed());
                    _logger.LogError(ex, $"An unexpected error occured in {nameof(TriggerTaskRunnerProcessor)}");
                }
            }
            return results;
        }

        #endregion
    }
}

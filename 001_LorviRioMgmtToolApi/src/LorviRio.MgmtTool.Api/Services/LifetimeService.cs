/*
 * Coordinates shutdown and logs periodic process diagnostics. Components call Register to add
 * shutdown actions. Stop sets the shutdown flag, cancels the shared CancellationToken and starts
 * each registered action on its own task. Trigger runs as an ITriggeredService and logs CPU time,
 * GC and memory figures and thread-pool statistics, but only when memory management logging is
 * enabled.
 */
using Microsoft.Extensions.Options;
using System.Diagnostics;
using LorviRio.MgmtTool.Shared.Configuration;
using LorviRio.MgmtTool.Api.Helpers;
using LorviRio.MgmtTool.Api.Interfaces;

namespace LorviRio.MgmtTool.Api.Services;

public class LifetimeService : MtBaseService, ILifetimeService, ITriggeredService
{
    private readonly ThreadHelper _threadHelper;
    private readonly Process _process;
    private CancellationTokenSource _cts = new();
    private readonly List<Action> _actions = new();
#pragma warning disable IDE0044 // Add readonly modifier
    /// <summary>
    /// Set by the first enabled Trigger call, so the processor and OS line is logged only once.
    /// </summary>
    private bool _hasLoggedFirst;
#pragma warning restore IDE0044 // Add readonly modifier
    private readonly LoggingConfig _config;

    public LifetimeService(ILogger<LifetimeService> logger, ThreadHelper threadHelper, IOptions<LoggingConfig> options) : base(logger)
    {
        _threadHelper = threadHelper;
        _process = Process.GetCurrentProcess();
        _config = options.Value;
    }

    public void Register(Action act)
    {
        _logger.LogInformation("Add subscriber with action " + act.ToString());
        _actions.Add(act);
    }

    public bool IsShutdownSignaled { get; private set; }

    public void Stop()
    {
        _logger.LogInformation($"Notify <{_actions.Count}> subscribers to handle shutdown");
        IsShutdownSignaled = true;
        // The token is cancelled before the actions start, so token-based work can stop alongside
        // them. This source is never replaced, so once cancelled the token stays cancelled.
        _cts.Cancel();
        foreach (Action act in _actions)
        {
            // The actions are started without waiting, so Stop returns before they finish. An
            // exception from one action is logged and does not affect the others.
            Task.Factory.StartNew(() =>
            {
                try
                {
                    act.Invoke();
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, $"Error populating {act}");
                }
            });
        }
    }

    public CancellationToken CancellationToken => _cts.Token;

    public void Trigger()
    {
        try
        {
            if (!_config.MemoryManagement)
            {
                return;
            }

            // Refresh is needed because Process keeps the counter values from when they were first
            // read.
            _process.Refresh();

            _logger.LogInformation($"TotalProcessorTime({_process.TotalProcessorTime})");

            if (!_hasLoggedFirst)
            {
                _logger.LogInformation($"Amount of processors: {Environment.ProcessorCount} on {Environment.OSVersion}, Is64Bit: {Environment.Is64BitOperatingSystem}.");
                _hasLoggedFirst = true;
            }

            GCMemoryInfo gcMemoryInfo = GC.GetGCMemoryInfo();
            _logger.LogInformation($"TotalMemory({GetReadableBytes(GC.GetTotalMemory(false))}, HeapSize: {GetReadableBytes(gcMemoryInfo.HeapSizeBytes)}, FragmentedBytes, {GetReadableBytes(gcMemoryInfo.FragmentedBytes)}, MemoryLoadBytes: {GetReadableBytes(gcMemoryInfo.MemoryLoadBytes)})");

            int gen = 0;
            // The gen++ calls run as the string is built from left to right, giving the label and
            // count for generations 0, 1 and 2 in turn.
            _logger.LogInformation($"GC GenerationCollections. {gen}: {GC.CollectionCount(gen++)}, {gen}: {GC.CollectionCount(gen++)}, {gen}: {GC.CollectionCount(gen)}");

            _logger.LogInformation("PrivateMemorySize(" + GetReadableBytes(_process.PrivateMemorySize64) + ")");
            _logger.LogInformation("VirtualMemorySize(" + GetReadableBytes(_process.VirtualMemorySize64) + ")");
            _logger.LogInformation("WorkingSet(" + GetReadableBytes(_process.WorkingSet64) + ")");
            _logger.LogInformation(_threadHelper.GetThreadPoolStatistics() ?? "");
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Cannot log servers metadata");
        }
    }

    /// <summary>
    /// Divides by 2^20. For example, 3145728 bytes gives 3.00 MB, with digit grouping and the
    /// decimal mark following the current culture.
    /// </summary>
    private string GetReadableBytes(long bytes)
        => (bytes / Math.Pow(2, 20)).ToString("N2") + " MB";
}

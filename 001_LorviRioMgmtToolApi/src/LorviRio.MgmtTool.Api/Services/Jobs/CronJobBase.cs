/*
 * Runs Execute on the subclass's cron schedule with a one-shot timer that is re-armed after each
 * firing. Schedule optionally runs the job at once; ScheduleNext then computes the next
 * occurrence, and StartTimer arms the timer for at most twelve hours. OnTimer re-arms for the
 * remainder until the occurrence is reached, then runs the job and schedules the next one. Cancel
 * sets a flag and disposes the timer under the same lock that StartTimer takes, so no timer is
 * started after it.
 */
using NCrontab;

namespace LorviRio.MgmtTool.Api.Services.Jobs;

/// <summary>
/// A job executed on a cron schedule (5 fields: minute hour day month weekday, local time)
/// </summary>
public abstract class CronJobBase : ICronJob
{
    private static readonly TimeSpan MAX_TIMER_DELAY = TimeSpan.FromHours(12);
    protected readonly ILogger _logger;
    private readonly object _timerLock = new();
    private Timer _timer;
    private DateTime _nextRun;
    private bool _cancelled;

    protected abstract string CronInterval { get; }

    protected virtual bool ExecuteOnStartup => false;

    protected CronJobBase(ILogger logger)
    {
        _logger = logger;
    }

    protected abstract void Execute();

    public void Schedule()
    {
        // Reset so that a job cancelled earlier can be scheduled again.
        _cancelled = false;
        if (ExecuteOnStartup)
        {
            // Runs on the caller's thread, so Schedule returns only after this first run.
            Run();
        }
        ScheduleNext();
    }

    public void Cancel()
    {
        lock (_timerLock)
        {
            _cancelled = true;
            _timer?.Dispose();
            _timer = null;
        }
    }

    private void ScheduleNext()
    {
        // TryParse gives null for an invalid expression, and the job then never runs on schedule.
        var schedule = string.IsNullOrWhiteSpace(CronInterval) ? null : CrontabSchedule.TryParse(CronInterval);
        if (schedule == null)
        {
            _logger.LogWarning("{job}: invalid cron interval <{interval}>, job not scheduled", GetType().Name, CronInterval);
            return;
        }

        var now = DateTime.Now;
        _nextRun = schedule.GetNextOccurrence(now);
        StartTimer(_nextRun - now);
        _logger.LogDebug("{job}: next run at {nextRun}", GetType().Name, _nextRun);
    }

    private void StartTimer(TimeSpan delay)
    {
        lock (_timerLock)
        {
            if (_cancelled)
                return;
            // A run 30 hours away fires the timer at 12 and 24 hours, each time re-arming it for
            // the rest, and runs at 30.
            _timer?.Dispose();
            // long delays are split, the timer is checked again before running
            _timer = new Timer(OnTimer, null, delay < MAX_TIMER_DELAY ? delay : MAX_TIMER_DELAY, Timeout.InfiniteTimeSpan);
        }
    }

    private void OnTimer(object state)
    {
        // Measured against the clock again, so timer drift or a clock change only changes how long
        // the remainder is.
        var remaining = _nextRun - DateTime.Now;
        if (remaining > TimeSpan.Zero)
        {
            StartTimer(remaining);
            return;
        }
        Run();
        // Computed from when the run finished, so an occurrence that passes during a long run is
        // skipped.
        ScheduleNext();
    }

    private void Run()
    {
        // Exceptions are logged here, so a failing job keeps being scheduled.
        try
        {
            _logger.LogDebug("{job}: executing ...", GetType().Name);
            Execute();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "{job}: execution failed", GetType().Name);
        }
    }
}

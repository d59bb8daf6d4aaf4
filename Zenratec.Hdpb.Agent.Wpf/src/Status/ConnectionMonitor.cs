/*
 * Start creates a cancellation source under a lock and launches a single background loop, and Stop
 * cancels it and clears the field so that a later Start can launch a new loop. The loop pings the
 * host of the app's server URL and compares each result with the previous one. Only a change
 * writes the view model's job status and adds an event to EventStore, so a run of equal results
 * adds nothing. These writes happen on a pool thread, not through RunOnUIThread.
 */
using System.Net.NetworkInformation;
using Zenratec.Hdpb.Agent.Wpf.Common;
using Zenratec.Hdpb.Agent.Wpf.Events;

namespace Zenratec.Hdpb.Agent.Wpf.Status;

/// <summary>
/// While a backup runs, pings the server every few seconds. A lost connection shows the job as
/// reconnecting and records <see cref="EventLogs.BackupInterrupted"/>; its return shows the job as
/// running again and records <see cref="EventLogs.BackupResumed"/>.
/// </summary>
internal class ConnectionMonitor(BackupStatusViewModel viewModel)
{
    /// <summary>
    /// When the host is down, each round takes about 5 s: the 2 s ping timeout plus this 3 s delay.
    /// </summary>
    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(3);
    private const int PingTimeout = 2000;

    private readonly ILogger logger = LogManager.GetLogger();
    /// <summary>
    /// Non-null only while a loop is meant to run. Every read and write happens under lock(this).
    /// </summary>
    private CancellationTokenSource? cancellationTokenSource;

    /// <summary>
    /// Starts monitoring; a running monitor keeps running.
    /// </summary>
    public void Start()
    {
        lock (this)
        {
            if (cancellationTokenSource != null)
            {
                return;
            }

            cancellationTokenSource = new CancellationTokenSource();
            var token = cancellationTokenSource.Token;
            // The token is also given to Task.Run, so a Stop that comes before the task starts
            // means the loop never runs.
            _ = Task.Run(() => MonitorAsync(token), token);
        }
    }

    public void Stop()
    {
        lock (this)
        {
            cancellationTokenSource?.Cancel();
            // Clearing the field lets a later Start begin a fresh loop while the old one is still
            // waiting on a ping. The old loop checks only its own cancelled token.
            cancellationTokenSource = null;
        }
    }

    private async Task MonitorAsync(CancellationToken token)
    {
        var host = new Uri(App.Config.ServerUrl!).Host;
        logger.Info($"Start monitoring the connection to '{host}'.");
        // The loop starts as reachable, so a failed first ping counts as a disconnection and a
        // successful first ping changes nothing.
        var reachable = true;

        using var ping = new Ping();
        while (!token.IsCancellationRequested)
        {
            bool currentReachable;
            try
            {
                // A reply other than Success, such as TimedOut, also counts as unreachable.
                currentReachable = (await ping.SendPingAsync(host, PingTimeout)).Status == IPStatus.Success;
            }
            catch (PingException e)
            {
                logger.Debug($"Failed to ping '{host}'.", e);
                currentReachable = false;
            }

            // This check after the ping stops a Stop that arrived during the ping from being
            // followed by a status write.
            if (token.IsCancellationRequested)
            {
                break;
            }

            // For example, the results true, false, false, true give one Interrupted event at the
            // second ping and one Resumed event at the fourth.
            if (reachable && !currentReachable)
            {
                logger.Warning($"Disconnected from '{host}'.");
                viewModel.JobStatusValue = JobStatus.NetworkReconnecting;
                EventStore.Add(EventLogs.BackupInterrupted);
            }
            else if (!reachable && currentReachable)
            {
                logger.Warning($"Reconnected to '{host}'.");
                viewModel.JobStatusValue = JobStatus.Running;
                EventStore.Add(EventLogs.BackupResumed);
            }
            reachable = currentReachable;

            try
            {
                // A Stop during the delay throws here, which ends the loop at once.
                await Task.Delay(Interval, token);
            }
            catch (TaskCanceledException)
            {
                break;
            }
        }

        logger.Info("Stop monitoring the connection.");
    }
}

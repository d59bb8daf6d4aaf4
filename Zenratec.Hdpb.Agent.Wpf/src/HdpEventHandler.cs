/*
 * Reacts to numeric HDP event codes by updating the backup status view model, starting or stopping
 * the connection monitor and, when a job ends, polling the workload every five seconds until it
 * leaves the Running state. Handle is the entry point. It starts the polling wait without awaiting
 * it and shares mCancellationTokenSource with that wait, so a later 0x3xxx event can cancel it and
 * a 0x5000 event can tell whether polling is active.
 */
using Zenratec.Hdpb.Agent.Wpf.Common;
using Zenratec.Hdpb.Agent.Wpf.Events;
using Zenratec.Hdpb.Agent.Wpf.Status;

namespace Zenratec.Hdpb.Agent.Wpf;

internal class HdpEventHandler(BackupStatusViewModel vm, ConnectionMonitor monitor) : IMessageHandler
{
    private readonly BackupStatusViewModel mViewModel = vm;
    private readonly ConnectionMonitor mMonitor = monitor;
    private readonly ILogger mLogger = LogManager.GetLogger();
    /// <summary>
    /// Non-null only while a WaitJobFinishedAsync call is polling; null means no wait is active.
    /// </summary>
    private CancellationTokenSource? mCancellationTokenSource;

    public async Task Handle(string message)
    {
        // The body is a decimal integer string, so "12293" parses to 0x3005; a non-numeric body
        // throws here and the exception leaves Handle to the caller.
        var code = int.Parse(message);
        mLogger.Info($"Handle HDP event: 0x{code:X4}");

        // While the status stays Fatal, no event is acted on, including 0x5000 server URL
        // refreshes.
        if (mViewModel.JobStatusValue == JobStatus.Fatal)
        {
            // Ignore the event when the fatal error occurs during the job ends.
            return;
        }

        // Masking keeps the high nibble: 0x3005 & 0xF000 = 0x3000, so any 0x3xxx code, even 0x3003
        // which otherwise does nothing, stops a running wait before the switch; 0x5000 & 0xF000 =
        // 0x5000 does not.
        if ((code & 0xF000) == 0x3000)
        {
            // Send cancellation signal to cancel job waiting in WaitJobFinishedAsync() and clear the cancellation token;
            mCancellationTokenSource?.Cancel();
        }

        switch (code)
        {
            case 0x1000:
                await mViewModel.HandleAbortedResumeJobAsync();
                break;
            case 0x3006:
                // A failed auth check sets Fatal and throws, so Queued is not set and the
                // exception propagates out of Handle.
                await CheckAuthAsync();
                mViewModel.JobStatusValue = JobStatus.Queued;
                break;
            case 0x3004:
                mViewModel.JobStatusValue = JobStatus.Running;
                mMonitor.Start();
                break;
            case 0x3005:
                mMonitor.Stop();
                // Not awaited, so Handle returns at once and the next event can be handled while
                // polling runs; that next 0x3xxx event is what cancels it.
                WaitJobFinishedAsync();
                break;
            case 0x3002:
                mViewModel.JobStatusValue = JobStatus.Fatal;
                break;
            case 0x5000:
                string oldUrl = App.Config.ServerUrl;
                string newUrl = await HdpUtils.GetServerUrlAsync();

                if (oldUrl != newUrl)
                {
                    App.Config.ServerUrl = newUrl;
                    mLogger.Info($"Updated server URL: '{oldUrl}' -> '{newUrl}'.");
                    EventStore.Add(EventLogs.ServerUrlChanged(oldUrl, newUrl));
                }

                // Refreshes only when no wait is polling, because the polling loop pushes the
                // final workload to the view model itself.
                if (mCancellationTokenSource == null)
                {
                    var workload = await HdpUtils.GetWorkloadAsync();
                    mViewModel.Refresh(workload);
                }
                break;
            case 0x3003:
                break;
        }
    }

    private async Task CheckAuthAsync()
    {
        var response = await new HdpApiClient
        {
            Method = "GET",
            Endpoint = "/auth",
            Parameters = "verify_sid=false",
        }.InvokeAsync();

        if (!response.IsSuccessful)
        {
            mViewModel.JobStatusValue = JobStatus.Fatal;
            throw new Exception(response.ToString());
        }
    }

    private async Task WaitJobFinishedAsync()
    {
        var source = new CancellationTokenSource();
        try
        {
            // The source is never disposed; clearing the field in finally is what marks polling as
            // no longer active. A newer wait's source is left in place.
            mCancellationTokenSource = source;
            await PollWorkloadStatusAsync(source.Token);
        }
        finally
        {
            // Runs whether polling returned, was cancelled or threw.
            Interlocked.CompareExchange(ref mCancellationTokenSource, null, source);
        }
    }

    private async Task PollWorkloadStatusAsync(CancellationToken token)
    {
        const int MaxRetries = 10;
        // Counts consecutive null workloads, and a non-null Running workload resets it to zero.
        // The 11th consecutive null (11 > 10) sets Fatal, after about 55 seconds of 5-second
        // sleeps.
        var failedRetries = 0;

        // Each pass sleeps 5 seconds before fetching; a cancelled token makes SleepAsync return
        // false and falls through to the warning below.
        while (await SleepAsync(5, token))
        {
            var workload = await HdpUtils.GetWorkloadAsync();

            // Early termination checks prevent processing stale or invalid data
            if (token.IsCancellationRequested)
            {
                break;
            }

            if (workload != null)
            {
                // Any status other than Running counts as finished, so the workload is shown and
                // polling ends without the warning.
                if (workload.Status != JobStatus.Running)
                {
                    mViewModel.Refresh(workload);
                    return;
                }

                failedRetries = 0;
            }
            else if (++failedRetries > MaxRetries)
            {
                // Stop immediately when max retries has reached
                mLogger.Error($"Failed to retrieve workload status after {MaxRetries} retries.");
                EventStore.Add(EventLogs.WorkloadStatusUnavailable);
                mViewModel.JobStatusValue = JobStatus.Fatal;
                return;
            }
            else
            {
                // Log retry attempt and continue loop
                mLogger.Warning($"Failed to retrieve workload status. Retry...({failedRetries})");
                continue;
            }
        }

        mLogger.Warning($"Aborted waiting for the job to finish.");
    }

    /// <summary>
    /// Turns cancellation into false instead of an exception so it can drive the caller's loop
    /// condition; returns true after a full delay.
    /// </summary>
    private static async Task<bool> SleepAsync(int seconds, CancellationToken token)
    {
        var timeout = TimeSpan.FromSeconds(seconds);

        try
        {
            await Task.Delay(timeout, token);
            return true;
        }
        catch (TaskCanceledException)
        {
            return false;
        }
    }
}

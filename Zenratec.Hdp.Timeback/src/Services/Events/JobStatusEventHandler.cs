using System.Diagnostics;
using System.Runtime.InteropServices;

using Microsoft.Extensions.Logging;

using Zenratec.Hdp.Timeback.Models;

namespace Zenratec.Hdp.Timeback.Services.Events;

/// <summary>
/// The helper class to handle job status event.
/// </summary>
/// <param name="logger">The logger of <see cref="EventService"/>.</param>
internal partial class JobStatusEventHandler(ILogger<EventService> logger)
{
    private ILogger<EventService> logger = logger;
    private const int SUSPEND_TIME_IN_MS = 10_000;

    /// <summary>
    /// Handles the job status event.
    /// </summary>
    /// <param name="e">The event.</param>
    public void Handle(JobStatusEvent e)
    {
        this.logger.LogInformation($"Job status={e.Status}; Action={e.Action}.");
        // Actions are taken only for completed jobs, with or without exceptions.
        if (e.Status == JobStatus.Completed || e.Status == JobStatus.CompletedWithException)
        {
            if (e.Action == JobAction.Shutdown)
            {
                Shutdown();
            }
            else if (e.Action == JobAction.Suspend)
            {
                // Suspend runs on its own thread because it waits 10 seconds first, and that wait
                // would otherwise block the handler.
                var t = new Thread(Suspend);
                t.Start();
            }
        }
    }

    private static void Shutdown()
    {
        // /f forces running applications to close, and /t 10 gives a 10-second delay before
        // shutdown.
        Process.Start("shutdown", "/s /t 10 /f");
    }

    private static void Suspend()
    {
        Thread.Sleep(JobStatusEventHandler.SUSPEND_TIME_IN_MS);
        // The arguments mean sleep rather than hibernate, forced, with wake events left enabled.
        SetSuspendState(false, true, false);
    }

    /// <summary>
    /// Suspends or hibernates the system.
    /// </summary>
    [LibraryImport("PowrProf.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool SetSuspendState([MarshalAs(UnmanagedType.Bool)] bool bHibernate, [MarshalAs(UnmanagedType.Bool)] bool bForce, [MarshalAs(UnmanagedType.Bool)] bool bWakeupEventsDisabled);
}

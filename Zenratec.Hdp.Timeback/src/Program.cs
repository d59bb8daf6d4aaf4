/*
 * Main picks the mode from Environment.UserInteractive. Started by the service control manager,
 * the agent runs under ServiceBase.Run, and OnStart and OnStop drive the web app. From a console,
 * the same Start runs directly, and the process then waits for the app to shut down. AgentService
 * also turns a resume from suspend into a power event, and a session lock or logoff into a backup
 * job event.
 */
using System.ServiceProcess;
using Zenratec.Hdp.Timeback.Events;
using Zenratec.Hdp.Timeback.Services.Interfaces;

namespace Zenratec.Hdp.Timeback;

/// <summary>
/// Runs the agent as a Windows service, or from a console with the same start.
/// </summary>
public class Program
{
    static void Main(string[] args)
    {
        // A non-interactive process is taken to be the service. ServiceBase.Run blocks until the
        // service stops, so the return below ends Main only after that.
        if (!Environment.UserInteractive)
        {
            ServiceBase.Run(new AgentService(args));
            return;
        }

        AgentService.Start(args);
        // Keeps the console process alive until the web app shuts down.
        WebApp.App.WaitForShutdown();
    }
}

internal class AgentService : ServiceBase
{
    private readonly string[] args;

    public AgentService(string[] args)
    {
        this.args = args;
        // Without these two flags the service control manager sends no power or session events,
        // and the overrides below would never be called.
        CanHandlePowerEvent = true;
        CanHandleSessionChangeEvent = true;
    }

    public static void Start(string[] args)
    {
        new WebApp(args).Run();
        ServiceEvents.OnServiceStarted();
    }

    /// <summary>
    /// The start parameters from the service control manager are ignored; the arguments given to
    /// Main are used instead.
    /// </summary>
    protected override void OnStart(string[] args) => Start(this.args);

    protected override void OnStop() => WebApp.App.StopAsync().Wait();

    protected override bool OnPowerEvent(PowerBroadcastStatus powerStatus)
    {
        if (powerStatus == PowerBroadcastStatus.ResumeSuspend)
        {
            PowerEvents.OnResumed();
        }
        // Returning true accepts every power request, including the ones not handled above.
        return true;
    }

    protected override void OnSessionChange(SessionChangeDescription changeDescription)
    {
        // Session changes other than lock and logoff are ignored.
        if (changeDescription.Reason == SessionChangeReason.SessionLock)
        {
            Application.GetService<IEventService>().OnBackupJobEventTriggered(BackupJobEvent.Lock);
        }
        else if (changeDescription.Reason == SessionChangeReason.SessionLogoff)
        {
            Application.GetService<IEventService>().OnBackupJobEventTriggered(BackupJobEvent.Logout);
        }
    }
}

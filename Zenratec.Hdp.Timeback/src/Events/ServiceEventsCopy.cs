using System.Threading.Tasks;

namespace Zenratec.Hdp.Timeback.Events;

/// <summary>
/// Trigger service related events.
/// </summary>
internal static class ServiceEvents
{
    public static void OnServiceStarted()
    {
        // Runs startup on the thread pool so the caller is not held by the network and HDP waits.
        Task.Run(() => new ServiceStartEventHandler().Handle());
    }
}

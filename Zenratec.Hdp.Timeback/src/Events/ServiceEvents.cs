/*
 * Runs the service-start handler on a thread-pool task, so the caller is not blocked.
 */
namespace Zenratec.Hdp.Timeback.Events
{
    internal static class ServiceEvents
    {
        public static void OnServiceStarted()
        {
            Task.Run(() =>
            {
                new ServiceStartEventHandler().Handle();
            });
        }
    }
}

/*
 * Counts a job as finished in every status except Running, Queued and NetworkReconnecting, so any
 * other status, including a newly added one, counts as finished.
 */
namespace Zenratec.Hdpb.Agent.Wpf.Common;

public static class JobStatusExtensions
{
    public static bool IsFinished(this JobStatus status)
    {
        var target = new HashSet<JobStatus>
        {
            JobStatus.Running,
            JobStatus.Queued,
            JobStatus.NetworkReconnecting
        };

        return !target.Contains(status);
    }
}

using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;

namespace Zenratec.Hdp.Timeback.ExtensionMethods;

internal class GetJobStats : IWebsocketMethod
{
    private static readonly ILogger logger = LoggerFactory.GetLogger();

    // Pipe server tasks indexed by job ID. Pipe server tasks created by us should remove itself
    // from this dictionary on termination.
    internal static Dictionary<string, GetJobStatsTask> ActiveTasks { get; } = new();

    /// <summary>
    /// Starts a receiver on a background task and registers it under the job ID. Any task already
    /// registered for that ID is replaced.
    /// </summary>
    public IDataReceiver Invoke(string args)
    {
        var jobStatsArgs = JsonSerializer.Deserialize<JobStatsArgs>(args);
        var jobId = jobStatsArgs.JobId;
        logger.Info($"Start getting job stats of job '{jobId}'.");
        var receiver = new GetJobStatsDataReceiver(jobStatsArgs);
        var task = new GetJobStatsTask
        {
            Task = Task.Run(() => { receiver.Start(); }),
            Receiver = receiver
        };
        // The old receiver is only flagged Completed and is not awaited. Remove must precede Add,
        // because Add throws on a duplicate key.
        if (ActiveTasks.TryGetValue(jobId, out var existingTask))
        {
            logger.Warning("Found an existing task.");
            existingTask.Receiver.Completed = true;
            ActiveTasks.Remove(jobId);
        }

        ActiveTasks.Add(jobId, task);
        return receiver;
    }
}

// Pipe server task class.
// GetJobStatsDataReceiver class should also hold a reference of this class.
internal class GetJobStatsTask
{
    // This task creates named-pipe server instance and start receiving stats
    // from Bareos. This task should exit on one of following conditions:
    // - Variable "Completed" is set to true. This should be done when a new GetJobStats
    //   task with the same job ID gets started.
    // - Bareos completes the job. We set "Completed" to true from GetJobStatsDataReceiver.
    // - Joblog received from Bareos indicates job completion.
    internal Task Task { get; set; }

    // For stats data receiving and job status update.
    internal GetJobStatsDataReceiver Receiver { get; set; }
}

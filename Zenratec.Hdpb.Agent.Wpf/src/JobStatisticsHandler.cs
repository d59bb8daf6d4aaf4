using System.Text.Json;
using Zenratec.Hdpb.Agent.Wpf.Common;
using Zenratec.Hdpb.Agent.Wpf.Status;

namespace Zenratec.Hdpb.Agent.Wpf;

/// <summary>
/// Shows the job statistics that the agent forwards while a backup runs. The body is the snake_case
/// JSON of <see cref="JobStatistics"/>, the counters that the job's stats pipe reports.
/// </summary>
internal class JobStatisticsHandler(BackupStatusViewModel vm, ConnectionMonitor monitor) : IMessageHandler
{
    private readonly BackupStatusViewModel mViewModel = vm;
    private readonly ConnectionMonitor mMonitor = monitor;
    private readonly ILogger mLogger = LogManager.GetLogger();
    private readonly JsonSerializerOptions mJsonOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };

    public Task Handle(string message)
    {
        var statistics = JsonSerializer.Deserialize<JobStatistics>(message, mJsonOptions)
            ?? throw new ArgumentException($"Invalid job statistics: {message}");
        mLogger.Debug($"Job statistics: {statistics}");

        // Statistics come only from a running job, e.g. one that started before this app did, so the
        // job is shown as running and its connection watched. Fatal stays, as for the events.
        if (mViewModel.JobStatusValue != JobStatus.Fatal && mViewModel.JobStatusValue.IsFinished())
        {
            mViewModel.JobStatusValue = JobStatus.Running;
            mMonitor.Start();
        }

        mViewModel.UpdateStatistics(statistics);
        return Task.CompletedTask;
    }
}

/// <summary>
/// The bytes backed up so far, the bytes to back up and the seconds elapsed.
/// </summary>
internal record JobStatistics(long JobBytes, long TotalBytes, long ElapsedSeconds);

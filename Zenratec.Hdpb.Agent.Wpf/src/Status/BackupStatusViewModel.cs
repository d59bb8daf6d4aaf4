using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Humanizer;
using Zenratec.Hdpb.Agent.Wpf.Common;
using Zenratec.Hdpb.Agent.Wpf.Events;
using Zenratec.Hdpb.Agent.Wpf.Log;
using CommonStrings = Zenratec.Hdpb.Agent.Wpf.Resources.Strings.Common.Strings;

namespace Zenratec.Hdpb.Agent.Wpf.Status;

/// <summary>
/// The status of the workload's backup job, its progress and the recent events, shown in
/// <see cref="BackupStatusWindow"/> and by the tray icon.
/// </summary>
public partial class BackupStatusViewModel : BaseViewModel
{
    private const int MaxHistoryItems = 5;

    private readonly ILogger logger = LogManager.GetLogger();

    [ObservableProperty]
    private JobStatus jobStatusValue = JobStatus.Unknown;

    [ObservableProperty]
    private string? progressText;

    [ObservableProperty]
    private double progress;

    public ObservableCollection<LogItem> History { get; } = new();

    /// <summary>
    /// The status text; some hold a link (see <c>HyperlinkTextRenderer</c>).
    /// </summary>
    public string StatusText => JobStatusValue switch
    {
        JobStatus.NotStarted => CommonStrings.JobStatusNotStarted,
        JobStatus.Queued => CommonStrings.JobStatusQueued,
        JobStatus.Running => CommonStrings.JobStatusRunning,
        JobStatus.NetworkReconnecting => CommonStrings.JobStatusNetworkReconnecting,
        JobStatus.Success => CommonStrings.JobStatusSuccess,
        JobStatus.Warning => CommonStrings.JobStatusWarning,
        JobStatus.Error => CommonStrings.JobStatusError,
        JobStatus.Stopped => CommonStrings.JobStatusStopped,
        JobStatus.Disabled => CommonStrings.JobStatusDisabled,
        JobStatus.Fatal => CommonStrings.JobStatusFatal,
        _ => CommonStrings.JobStatusUnknown,
    };

    /// <summary>
    /// Shows the workload's status. A null workload shows the status as unknown.
    /// </summary>
    /// <param name="refreshHistory">Reloads the recent events.</param>
    /// <param name="reset">Clears the progress of an earlier job.</param>
    public void Refresh(Workload? workload, bool refreshHistory = true, bool reset = false)
    {
        WpfUtils.RunOnUIThread(() =>
        {
            JobStatusValue = workload?.Status ?? JobStatus.Unknown;

            if (reset || JobStatusValue.IsFinished())
            {
                Progress = 0;
                ProgressText = null;
            }

            if (refreshHistory)
            {
                History.Clear();
                foreach (var entry in EventStore.ReadAll().Reverse().Take(MaxHistoryItems))
                {
                    History.Add(new LogItem(entry.Level, entry.Time, entry.Content));
                }
            }
        });
    }

    /// <summary>
    /// Shows the progress of the running job.
    /// </summary>
    internal void UpdateStatistics(JobStatistics statistics)
    {
        WpfUtils.RunOnUIThread(() =>
        {
            Progress = statistics.TotalBytes > 0 ? Math.Min(100.0, statistics.JobBytes * 100.0 / statistics.TotalBytes) : 0;
            ProgressText = string.Format(
                CommonStrings.JobProgress,
                statistics.JobBytes.Bytes().Humanize(),
                statistics.TotalBytes.Bytes().Humanize(),
                TimeSpan.FromSeconds(statistics.ElapsedSeconds).ToString(@"hh\:mm\:ss"));
        });
    }

    /// <summary>
    /// Called when the inventory is ready again, e.g. after the PC resumes. A job that was shown as
    /// running was aborted meanwhile, so its status is read again from the server.
    /// </summary>
    public async Task HandleAbortedResumeJobAsync()
    {
        if (JobStatusValue is not (JobStatus.Running or JobStatus.NetworkReconnecting))
        {
            return;
        }

        logger.Info("Refresh the status of the job that ran before the inventory became ready.");
        var workload = await HdpUtils.GetWorkloadAsync();
        Refresh(workload);
    }

    partial void OnJobStatusValueChanged(JobStatus value)
    {
        OnPropertyChanged(nameof(StatusText));
    }
}

using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using Newtonsoft.Json.Linq;
using Zenratec.Hdpb.Agent.Wpf.Common;
using Zenratec.Hdpb.Agent.Wpf.Events;
using Zenratec.Hdpb.Agent.Wpf.Join;
using Zenratec.Hdpb.Agent.Wpf.Status;
using static Zenratec.Hdpb.Agent.Wpf.Common.AppUtils;

namespace Zenratec.Hdpb.Agent.Wpf;

/// <summary>
/// A hidden main window.
/// </summary>
public partial class MainWindow : Window
{
    private static readonly ILogger logger = LogManager.GetLogger();
    private static readonly JsonSerializerOptions jsonOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };

    #region Window Event Handlers

    /// <summary>
    /// Constructs a new <c>MainWindow</c> instance.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        // Moves the window far off-screen so it never appears to the user while it still receives
        // the Loaded event.
        Left = Top = -10000;

        Loaded += Window_Loaded;
    }

    /// <summary>
    /// Handles the <c>Loaded</c> event of this window.
    /// </summary>
    private async void Window_Loaded(object sender, EventArgs e)
    {
        try
        {
            await InitializeAsync();
        }
        finally
        {
            // Restore the default cursor in case <c>SetCursor</c> didn't called
            // if the highly unlikely event that InitializeAsync() throws an exception.
            Win32Utils.RestoreCursor();
        }
    }

    private async Task InitializeAsync()
    {
        var isManualStartup = IsManualStartup();

        // HACK: By default, the layout of a minimized WPF window is determined by
        // its RestoreBounds property, which is not always the same as the window's
        // visible [Bounds] property. This can cause the window to be laid out with
        // an unexpected size the first time it is shown. To avoid this, we need to
        // show the window while it's minimized so it uses the visible bounds instead.
        InitializeBackupWindowSize();

        // Checks whether any recovery services are available.
        ServiceChecker.Check();

        // IMPORTANT: MUST get workload BEFORE launch TrayIcon/BackupStatusWindow.
        (var workload, var transient) = await GetWorkloadAsync();
        // Only a definite "no workload" reaches this branch. A transient failure skips it, so the
        // tray icon still appears with an Unknown status instead of opening the Join dialog or
        // shutting down.
        if (workload == null && !transient)
        {
            if (isManualStartup)
            {
                // Manual launch without query parameters (workload not set up yet):
                // show the Join dialog so the user can enter the connection key.
                WpfUtils.ShowWindow<JoinWindow>(false);
            }
            else
            {
                logger.Warning("Workload not ready.");
                // A launcher start (with --minimize) has no user to enter a connection key, so the
                // process exits instead.
                Application.Current.Shutdown();
            }
            return;
        }

        var viewModel = App.GetService<BackupStatusWindow>().ViewModel;

        if (transient)
        {
            // The workload is temporarily unavailable, so the job status is unknown.
            viewModel.JobStatusValue = JobStatus.Unknown;
        }
        else
        {
            // Initializes the [BackupStatusViewModel].
            viewModel.Refresh(workload, refreshHistory: false);
        }

        // Creates a [TrayIcon].
        var trayIcon = App.GetService<TrayIcon>();
        trayIcon.Show();

        if (isManualStartup)
        {
            // A manual launch shows the tray popup at once. A launcher start stays quietly in the
            // tray.
            trayIcon.ShowAtTrayArea();
        }

        // Fire-and-forget. The continuation runs only when the task faults, so t.Exception is
        // non-null there. Cancellation is not logged.
        _ = UpdateServerUrlAsync().ContinueWith(t => logger.Error(t.Exception!.ToString()), TaskContinuationOptions.OnlyOnFaulted);
    }

    /// <summary>
    /// Returns whether the current process was manually started or
    /// started by a startup launcher (e.g., Windows Startup or ZENRATEC
    /// Autorun Manager for QTS/QuTS hero).
    /// </summary>
    private bool IsManualStartup()
    {
        // Any exact, case-sensitive "--minimize" argument counts as a launcher start, wherever it
        // appears.
        foreach (var arg in App.Args)
        {
            if (arg == "--minimize")
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// HACK: Initializes the size of the <c>BackupStatusWindow</c>
    /// by adjusting its layout while it's invisible.
    /// </summary>
    private void InitializeBackupWindowSize()
    {
        var backupWindow = App.GetService<BackupStatusWindow>();
        backupWindow.Left = backupWindow.Top = -10000;
        backupWindow.Show();
    }
    #endregion

    #region Workload
    /// <summary>
    /// A null workload with Retryable false means "not set up". Retryable true means "state
    /// unknown, keep the last known state".
    /// </summary>
    private async Task<GetWorkloadResult> GetWorkloadAsync()
    {
        // Returns the existing workload if already configured.
        if (!string.IsNullOrEmpty(App.Config.WorkloadId))
        {
            try
            {
                // throwOnError makes failures surface as exceptions, so the catch clauses below
                // can classify them. Keep the general catch last.
                var workload = await HdpUtils.GetWorkloadAsync(throwOnError: true);
                return new GetWorkloadResult(workload);
            }
            catch (HdpApiException e) when (e.StatusCode == 404)
            {
                // The workload has been removed.
                logger.Error("Workload disappeared.", e);
                // A 404 is not in the transient list. It counts as a permanent absence and leads
                // to the Join dialog or a shutdown.
                return new GetWorkloadResult(null);
            }
            catch (Exception e) when (IsTransientError(e))
            {
                // Network error / HTTP 5xx / timeout: treat as a transient state
                // rather than a permanent failure.
                // NOTE: App WAITS_FOR_AGENT and the Joined==false + Workload==null
                // combination wrongly triggers the Join dialog. Returns Retryable as
                // true to block the Join dialog and let the caller preserve the last
                // known state while retrying.
                logger.Error("Failed to get the workload due to a transient error.", e);
                EventStore.Add(EventLogs.WorkloadStatusUnavailable);
                return new GetWorkloadResult(null, Retryable: true);
            }
            catch (Exception e)
            {
                // Genuine workload lookup failure: treat as not-yet-set-up state.
                logger.Error("Failed to get the workload.", e);
                return new GetWorkloadResult(null);
            }
        }

        // With no configured WorkloadId, the workload is found through the registration's
        // inventory id. Only transient errors are caught on this path.
        try
        {
            // Finds the existing, manually created backup job.
            var inventoryId = await GetInventoryIdAsync();
            if (string.IsNullOrEmpty(inventoryId))
            {
                return new GetWorkloadResult(null);
            }

            var response = await new HdpApiClient
            {
                Method = "GET",
                Endpoint = "/jobs",
                Parameters = "hv_type=timeback&job_type=backup"
            }.InvokeAsync();
            if (!response.IsSuccessful)
            {
                logger.Warning($"Failed to get HDP jobs: {response}");
                return new GetWorkloadResult(null);
            }
            dynamic jobs = JObject.Parse(response.Content);
            // The first matching job whose workload resolves wins. If a job's workload lookup
            // returns null, the scan moves on to the next job.
            foreach (var job in jobs.data)
            {
                if ((string)job.inventory_id == inventoryId)
                {
                    var jobId = (string)job.uuid;
                    logger.Info($"Found existing HDP backup job: '{jobId}'.");
                    var workload = await GetWorkloadAsync(jobId);
                    if (workload != null)
                    {
                        logger.Info($"Found existing workload: '{workload.Uuid}'.");
                        // Persisting the id lets later startups take the direct lookup path above.
                        App.Config.WorkloadId = workload.Uuid;
                        return new GetWorkloadResult(workload);
                    }
                }
            }
            return new GetWorkloadResult(null);
        }
        catch (Exception e) when (IsTransientError(e))
        {
            // As above: a transient error must not trigger the Join dialog.
            logger.Error("Failed to find the workload due to a transient error.", e);
            return new GetWorkloadResult(null, Retryable: true);
        }
    }

    /// <summary>
    /// TaskCanceledException also covers HttpClient request timeouts.
    /// </summary>
    private static bool IsTransientError(Exception e) => e switch
    {
        TimebackApiException { ErrorCode: 65280 or 65281 or 65284 } => true,
        // HDP: 5xx Server Error, 408 Request Timeout, 429 Too Many Requests.
        HdpApiException { StatusCode: >= 500 or 408 or 429 } => true,
        TaskCanceledException => true,
        _ => false
    };

    private async Task<string?> GetInventoryIdAsync()
    {
        var client = new TimebackApiClient();
        var response = await client.GetAsync("/registration");
        var data = JObject.Parse(response.Content);
        // A missing inventory_id key yields null, which the caller treats as "not set up".
        var inventoryId = (string?)data["inventory_id"];
        if (inventoryId != null)
        {
            logger.Info($"Got inventory '{inventoryId}' from HDP registration.");
        }
        return inventoryId;
    }

    private async Task<Workload?> GetWorkloadAsync(string jobId)
    {
        var response = await new HdpApiClient
        {
            Method = "GET",
            Endpoint = "/management/workloads",
            Parameters = "job_id=" + jobId
        }.InvokeAsync();
        // Snake-case naming maps JSON fields such as inventory_id onto the Workload properties.
        return response.IsSuccessful ? JsonSerializer.Deserialize<Workload>(response.Content, jsonOptions) : null;
    }

    private record GetWorkloadResult(Workload? Workload, bool Retryable = false);
    #endregion

    #region ServerUrl
    private async Task UpdateServerUrlAsync()
    {
        var oldUrl = App.Config.ServerUrl;
        var newUrl = await HdpUtils.GetServerUrlAsync();
        // An empty result from the server keeps the stored URL unchanged.
        if (string.IsNullOrEmpty(newUrl))
        {
            return;
        }

        // Saves the new [newUrl] if it's the first time.
        if (string.IsNullOrEmpty(oldUrl))
        {
            App.Config.ServerUrl = newUrl;
            logger.Info($"Set server URL to '{newUrl}'.");
            return;
        }

        if (oldUrl == newUrl)
        {
            return;
        }

        // Compares [oldUrl] against [newUrl].
        var oldUri = new Uri(oldUrl);
        var newUri = new Uri(newUrl);
        if (oldUri.Scheme != newUri.Scheme && oldUri.Host == newUri.Host)
        {
            // [newUrl] uses a different scheme (http:// vs https://) and same host.
            // Checks whether [oldUrl] is still valid, in which case we don't update it.
            var client = new HdpbApiClient()
            {
                ServerUrl = oldUrl,
                VerifySsl = false,
                Timeout = 3,
                Version = null
            };
            try
            {
                HttpResponse response = await client.InvokeAsync("GET", "/health");
                if (response.IsSuccessful)
                {
                    // The old URL still answers, so it is kept and no change event is recorded.
                    return;
                }

                logger.Warning(response.ToString());
            }
            catch (Exception e)
            {
                // A failed probe falls through to the replacement below.
                logger.Warning(e.ToString());
            }
        }

        // Replaces [oldUrl] with [newUrl].
        App.Config.ServerUrl = newUrl;
        logger.Info($"Updated server URL: '{oldUrl}' -> '{newUrl}'.");
        // The event is recorded only on replacement, never when the URL is first set.
        EventStore.Add(EventLogs.ServerUrlChanged(oldUrl, newUrl));
    }
    #endregion
}

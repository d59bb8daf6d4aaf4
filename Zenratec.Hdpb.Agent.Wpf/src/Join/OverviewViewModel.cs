/*
 * Backs the wizard's final summary page. UpdateData fills the display fields from a JoinInfo, and
 * UpdateWindow relabels the shared button as Finish. ExecutePageActionAsync fetches the workload,
 * refreshes the status window and shows the tray icon. It also starts a backup if one was
 * requested, then returns null so navigation closes the window.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Zenratec.Hdpb.Agent.Wpf.Resources.Strings.Join.Overview;
using Zenratec.Hdpb.Agent.Wpf.Status;
using System.Threading.Tasks;
using System.Windows.Controls;
using Zenratec.Hdpb.Agent.Wpf.Common;

namespace Zenratec.Hdpb.Agent.Wpf.Join;

public partial class OverviewViewModel : PageDataContext
{
    private bool executed = false;
    [ObservableProperty]
    private string managementServer;
    [ObservableProperty]
    private string backupServer;
    [ObservableProperty]
    private string policyName;
    [ObservableProperty]
    private string schedule;
    [ObservableProperty]
    private string backupScope;
    /// <summary>
    /// Set only by UpdateData; stays false unless that ran.
    /// </summary>
    private bool backupInstantly = false;

    public OverviewViewModel(JoinViewModel vm) : base(vm)
    {
    }

    protected override void UpdateWindow()
    {
        vm.ButtonText = Strings.Finish;
        vm.IsButtonDefault = false;
    }

    public OverviewViewModel() : this(new())
    {}

    /// <summary>
    /// Ending the wizard goes through this method twice: once from the finish button and again from
    /// the window's Closed handler. The flag lets only the first call do the work; a failed workload
    /// fetch clears it, so a later call tries again.
    /// </summary>
    public override async Task<Page> ExecutePageActionAsync(Page page)
    {
        if (executed)
            return null;
        executed = true;

        // Initialize status window
        var workload = await HdpUtils.GetWorkloadAsync();
        if (workload == null)
        {
            executed = false;
            throw new System.Exception("no workload");
        }

        var window = App.GetService<BackupStatusWindow>();
        window.ViewModel.Refresh(workload, reset: true);

        // Create tray icon
        var icon = App.GetService<TrayIcon>();
        icon.Show();

        // Start backup
        if (backupInstantly && workload.Status == JobStatus.NotStarted)
            await HdpUtils.BackupWorkloadAsync(workload.Uuid);

        // Null makes Navigation close the window; the Closed handler's repeat call then returns at
        // once because of the flag.
        return null;
    }

    public void UpdateData(JoinInfo info)
    {
        // A name "Main" with hostname "srv01" shows as "Main (srv01)".
        ManagementServer = info.ManagementServerName + " (" + info.ManagementServerHostname + ")";
        BackupServer = info.BackupServerName + " (" + info.BackupServerHostname + ")";
        PolicyName = info.PolicyName;
        Schedule = new ScheduleTextConverter(info.Schedule).GetText();
        // An unknown scope throws here, so backupInstantly keeps its old value.
        BackupScope = GetBackupScopeText((string)info.BackupScope);
        backupInstantly = info.BackupInstantly;
    }

    /// <summary>
    /// Maps the three known scope keys to localized labels; any other key throws.
    /// </summary>
    private string GetBackupScopeText(string backupScope)
    {
        return backupScope switch
        {
            "entireDevice" => Strings.EntireDevice,
            "systemVolume" => Strings.SystemVolumes,
            "entireDeviceAndExternalHardDrive" => Strings.EntireDeviceAndExternal,
            _ => throw new System.ArgumentException("Unknown backup scope: " + backupScope),
        };
    }
}

/*
 * The constructor subscribes to the status window's view model once. Show creates the TaskbarIcon
 * the first time and Hide disposes it, so the icon can be shown and hidden again and again. The
 * icon's image comes from the job status when the icon is created and is swapped on each status
 * change while an icon exists. All UI work goes through RunOnUIThread, so any thread may call
 * these methods.
 */
using System.ComponentModel;
using H.NotifyIcon;
using Zenratec.Hdpb.Agent.Wpf.About;
using Zenratec.Hdpb.Agent.Wpf.Common;
using Zenratec.Hdpb.Agent.Wpf.Controls;
using Zenratec.Hdpb.Agent.Wpf.Status;
using Icons = Zenratec.Hdpb.Agent.Wpf.Resources.Images.SystemTray.Icons;
using CommonStrings = Zenratec.Hdpb.Agent.Wpf.Resources.Strings.Common.Strings;

namespace Zenratec.Hdpb.Agent.Wpf;

/// <summary>
/// The icon in the notification area. It shows the job status, opens the backup status window on a
/// click, and its menu opens the status, logs and about windows or exits the app.
/// </summary>
public class TrayIcon
{
    private readonly ILogger logger = LogManager.GetLogger();
    private readonly BackupStatusWindow statusWindow;
    /// <summary>
    /// Null while hidden. Show sets it and Hide disposes it and clears it.
    /// </summary>
    private TaskbarIcon? taskbarIcon;

    public TrayIcon(BackupStatusWindow statusWindow)
    {
        this.statusWindow = statusWindow;
        // The subscription lasts as long as this object, even while the icon is hidden, so a
        // hidden icon still logs status changes.
        statusWindow.ViewModel.PropertyChanged += ViewModel_PropertyChanged;
    }

    public bool IsVisible { get; private set; }

    public void Show()
    {
        WpfUtils.RunOnUIThread(() =>
        {
            // A second Show keeps the existing icon and only sets IsVisible.
            if (taskbarIcon == null)
            {
                taskbarIcon = new TaskbarIcon
                {
                    ToolTipText = App.ProductName,
                    Icon = GetIcon(statusWindow.ViewModel.JobStatusValue),
                    ContextMenu = CreateContextMenu(),
                };
                taskbarIcon.TrayLeftMouseUp += (s, e) => ShowAtTrayArea();
                taskbarIcon.ForceCreate(false);
            }

            IsVisible = true;
        });
    }

    public void Hide()
    {
        WpfUtils.RunOnUIThread(() =>
        {
            taskbarIcon?.Dispose();
            // Clearing the field makes the next Show build a new icon whose image matches the
            // status at that moment.
            taskbarIcon = null;
            IsVisible = false;
        });
    }

    /// <summary>
    /// Shows the backup status window above the notification area, at the bottom right of the work
    /// area.
    /// </summary>
    public void ShowAtTrayArea()
    {
        WpfUtils.RunOnUIThread(() =>
        {
            var workArea = SystemParameters.WorkArea;
            // The window is shown first and its layout updated so that ActualWidth and
            // ActualHeight hold its real size before it is placed.
            statusWindow.Show();
            statusWindow.UpdateLayout();
            // For example, with a work area whose right edge is at 1920 and a window 360 wide,
            // Left becomes 1560.
            statusWindow.Left = workArea.Right - statusWindow.ActualWidth;
            statusWindow.Top = workArea.Bottom - statusWindow.ActualHeight;
            statusWindow.Activate();
        });
    }

    public void ShowNotification(string title, string message)
    {
        // Nothing is shown while the icon is hidden, because taskbarIcon is then null.
        WpfUtils.RunOnUIThread(() => taskbarIcon?.ShowNotification(title, message));
    }

    private ContextMenu CreateContextMenu()
    {
        var menu = new ContextMenu();
        AddMenuItem(menu, CommonStrings.TrayMenuStatus, ShowAtTrayArea);
        // The logs window opens as from the status text's logs link (id 2).
        AddMenuItem(menu, CommonStrings.TrayMenuLogs, HyperlinkNavigationActions.GetAction(2));
        AddMenuItem(menu, CommonStrings.TrayMenuAbout, () => WpfUtils.ShowWindow<AboutWindow>(true));
        menu.Items.Add(new Separator());
        AddMenuItem(menu, CommonStrings.TrayMenuExit, () => Application.Current.Shutdown());
        return menu;
    }

    private static void AddMenuItem(ContextMenu menu, string header, Action action)
    {
        var item = new MenuItem { Header = header };
        item.Click += (s, e) => action();
        menu.Items.Add(item);
    }

    private void ViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Other properties of the view model, such as Progress and History, are ignored here.
        if (e.PropertyName != nameof(BackupStatusViewModel.JobStatusValue))
        {
            return;
        }

        // The status is read on the thread that raised the change and captured for the UI-thread
        // call.
        var status = statusWindow.ViewModel.JobStatusValue;
        logger.Debug($"Job status: {status}.");
        WpfUtils.RunOnUIThread(() =>
        {
            if (taskbarIcon != null)
            {
                taskbarIcon.Icon = GetIcon(status);
            }
        });
    }

    /// <summary>
    /// Fatal uses the Error icon, and Unknown falls to the default icon.
    /// </summary>
    private static System.Drawing.Icon GetIcon(JobStatus status) => status switch
    {
        JobStatus.NotStarted => Icons.NotStarted,
        JobStatus.Queued => Icons.Queued,
        JobStatus.Running => Icons.Running,
        JobStatus.NetworkReconnecting => Icons.NetworkReconnecting,
        JobStatus.Success => Icons.Success,
        JobStatus.Warning => Icons.Warning,
        JobStatus.Error or JobStatus.Fatal => Icons.Error,
        JobStatus.Stopped => Icons.Stopped,
        JobStatus.Disabled => Icons.Disabled,
        _ => Icons.Default,
    };
}

using System.ComponentModel;

namespace Zenratec.Hdpb.Agent.Wpf.Status;

/// <summary>
/// The backup status, shown at the tray area. One window serves the whole run of the app, so
/// closing it only hides it.
/// </summary>
public partial class BackupStatusWindow : Window
{
    public BackupStatusWindow()
    {
        InitializeComponent();
        DataContext = ViewModel;
    }

    public BackupStatusViewModel ViewModel { get; } = new();

    protected override void OnClosing(CancelEventArgs e)
    {
        e.Cancel = true;
        Hide();
    }
}

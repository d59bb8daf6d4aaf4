/*
 * Hosts the log view; LoadDataAsync casts DataContext to LogsViewModel, so it must be assigned
 * first.
 */
using System.Windows;

namespace Zenratec.Hdpb.Agent.Wpf.Log;

public partial class LogsWindow : Window
{
    public LogsWindow()
    {
        InitializeComponent();
    }

    public async Task LoadDataAsync()
    {
        await ((LogsViewModel)DataContext).LoadDataAsync();
    }
}
